// Stand-in for UnityEngine.EventSystems.BaseInputModule (turns device input into UI events).
namespace UnityEngine.EventSystems
{
    public abstract partial class BaseInputModule : UIBehaviour
    {
        /// <summary>
        /// Empty and overridable in this stub. Unity declares Process abstract, so every module
        /// must implement it.
        /// </summary>
        public virtual void Process() { }
        public virtual bool IsPointerOverGameObject(int pointerId) => false;
        public virtual void ActivateModule() { }
        public virtual void DeactivateModule() { }
        public virtual bool IsModuleSupported() => true;
        public virtual bool ShouldActivateModule() => enabled && gameObject.activeInHierarchy;
    }
}
