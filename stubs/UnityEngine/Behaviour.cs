// Stand-in for UnityEngine.Behaviour (Unity engine; not the engine's code).
namespace UnityEngine
{
    /// <summary>A component that can be switched on and off.</summary>
    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }

                _enabled = value;
                if (this is MonoBehaviour behaviour && !destroyed)
                {
                    behaviour.RefreshLifecycle();
                }
            }
        }

        internal void SetEnabledSilently(bool value)
        {
            _enabled = value;
        }
    }
}
