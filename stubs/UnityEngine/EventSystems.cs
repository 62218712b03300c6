// Stand-in for Unity's UnityEngine.EventSystems (EventSystem and the UIBehaviour base of the UI components; no input dispatch).
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive()
        {
            return enabled && gameObject != null && gameObject.activeInHierarchy;
        }
    }

    public class EventSystem : UIBehaviour
    {
        // The enabled EventSystem of the scene (set when it is enabled).
        public static EventSystem current { get; set; }

        public int pixelDragThreshold = 10;

        void Awake()
        {
            if (current == null)
                current = this;
        }

        void OnEnable()
        {
            current = this;
        }

        void OnDisable()
        {
            if (current == this)
                current = null;
        }
    }
}
