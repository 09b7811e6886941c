using UnityEngine;

namespace LorlaVo.SportsBetting
{
    /// <summary>
    /// Client-side sports betting settings. Stake limits and odds come from the server; only the
    /// stake slider's step is set here.
    /// </summary>
    [CreateAssetMenu(fileName = "SportsBettingConfig", menuName = "LorlaVo/Sports Betting Config")]
    public class SportsBettingConfigSO : ScriptableObject
    {
        [Tooltip("Stake slider step in chips; the stake snaps to a multiple of it")]
        public long stakeStep = 100;
    }
}
