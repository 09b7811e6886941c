// Stand-in for Unity's UnityEngine.EventSystems.EventSystem and input modules (engine not rebuilt): tracks the
// current event system and the selected object, and hit-tests UI graphics under GraphicRaycasters; no input device
// feeds it.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> systems = new List<EventSystem>();
        private GameObject selected;

        public static EventSystem current
        {
            get => systems.Count > 0 ? systems[0] : null;
            set
            {
                if (value == null) return;
                systems.Remove(value);
                systems.Insert(0, value);
            }
        }

        public GameObject currentSelectedGameObject => selected;

        public void SetSelectedGameObject(GameObject selected) => this.selected = selected;

        protected override void OnEnable() { if (!systems.Contains(this)) systems.Add(this); }
        protected override void OnDisable() => systems.Remove(this);

        // True when a raycast-target graphic lies under the mouse position.
        public bool IsPointerOverGameObject()
        {
            var results = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { position = Input.mousePosition }, results);
            return results.Count > 0;
        }

        // Front-to-back list of raycast-target graphics whose rectangle holds the pointer position.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var hits = new List<(int order, int index, GameObject go)>();
            foreach (var raycaster in FindObjectsOfType<GraphicRaycaster>())
            {
                if (!raycaster.isActiveAndEnabled) continue;
                var canvas = raycaster.GetComponent<Canvas>();
                int order = canvas != null ? canvas.sortingOrder : 0;
                raycaster.Raycast(eventData.position, (index, go) => hits.Add((order, index, go)));
            }
            hits.Sort((a, b) => a.order != b.order ? b.order.CompareTo(a.order) : b.index.CompareTo(a.index));
            foreach (var h in hits) raycastResults.Add(new RaycastResult { gameObject = h.go });
        }
    }

    public abstract class BaseInputModule : UIBehaviour { }
    public class StandaloneInputModule : BaseInputModule { }
}
