/*
 * Declares an empty MonoBehaviour component with no fields or behavior.
 */
using UnityEngine;
using TMPro;
using LorlaVo.Utilities;
using LorlaVo.API;

namespace LorlaVo.CRM
{
    public class CRMMessageView : MonoBehaviour
    {
    }
}
