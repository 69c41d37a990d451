// Stand-in for the RuntimeInspector asset's field drawers (InspectorField, ExpandableInspectorField):
// stand-in, a field binds to a variable through a getter/setter and holds its value; draws nothing.
using System;
using UnityEngine;

namespace RuntimeInspectorNamespace {
    public abstract class InspectorField : MonoBehaviour {
        Func<object> getter;
        Action<object> setter;
        object value;
        UISkin skin;
        bool initialized;

        RuntimeInspector inspector;

        // The inspector this field sits under unless one was set.
        public RuntimeInspector Inspector {
            get { return inspector ? inspector : (inspector = GetComponentInParent<RuntimeInspector>()); }
            set { inspector = value; }
        }
        public Type BoundVariableType { get; private set; }
        bool IsBound { get { return BoundVariableType != null; } }

        public object Value {
            get { return value; }
            set {
                this.value = value;
                if (setter != null) setter(value);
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

        public virtual void Initialize() {
            initialized = true;
        }

        // Binds the field to one variable; getter reads it, setter (may be null) writes it.
        public void BindTo(Type variableType, Func<object> getter, Action<object> setter) {
            if (IsBound) Unbind();
            if (!initialized) Initialize();
            BoundVariableType = variableType;
            this.getter = getter;
            this.setter = setter;
            value = getter != null ? getter() : null;
            OnBound();
            Refresh();
        }

        public void Unbind() {
            if (!IsBound) return;
            OnUnbound();
            BoundVariableType = null;
            getter = null;
            setter = null;
            value = null;
        }

        protected virtual void OnBound() { }
        protected virtual void OnUnbound() { }
        protected virtual void OnSkinChanged() { }

        public virtual void Refresh() {
            if (getter != null) value = getter();
        }
    }

    public abstract class ExpandableInspectorField : InspectorField {
        bool expanded;

        protected abstract int Length { get; }

        public bool IsExpanded {
            get { return expanded; }
            set {
                if (expanded == value) return;
                expanded = value;
                ClearElements();
                if (expanded) GenerateElements();
            }
        }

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
