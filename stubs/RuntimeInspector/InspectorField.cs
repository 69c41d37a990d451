// Stand-in for the RuntimeInspector asset's field drawers (InspectorField, ExpandableInspectorField):
// stand-in, a field holds its value (nothing binds one to a variable); draws nothing.
using System;
using UnityEngine;

namespace RuntimeInspectorNamespace {
    public abstract class InspectorField : MonoBehaviour {
        object value;
        UISkin skin;

        RuntimeInspector inspector;

        // The inspector this field sits under unless one was set.
        public RuntimeInspector Inspector {
            get { return inspector ? inspector : (inspector = GetComponentInParent<RuntimeInspector>()); }
            set { inspector = value; }
        }
        public Type BoundVariableType { get; private set; }

        public object Value {
            get { return value; }
            set {
                this.value = value;
            }
        }

        public UISkin Skin {
            get { return skin; }
            set {
                if (skin == value) return;
                skin = value;
                OnSkinChanged();
            }
        }

        public abstract bool SupportsType(Type type);

        public virtual void Initialize() { }

        protected virtual void OnBound() { }
        protected virtual void OnUnbound() { }
        protected virtual void OnSkinChanged() { }

        public virtual void Refresh() { }
    }

    public abstract class ExpandableInspectorField : InspectorField {
        protected abstract int Length { get; }

        protected abstract void GenerateElements();

        protected virtual void ClearElements() { }

        protected override void OnUnbound() {
            ClearElements();
            base.OnUnbound();
        }

        // Draws nothing: no drawer is made for the component.
        protected InspectorField CreateDrawerForComponent(Component component, string variableName = null) {
            return null;
        }
    }
}
