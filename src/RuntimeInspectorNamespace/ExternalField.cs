/*
 * Shows an ExternalSetting in the runtime inspector as a button. When a value is bound, the
 * setting's onClick becomes the button's click handler and buttonText becomes its label.
 */
using RuntimeInspectorNamespace;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace RuntimeInspectorNamespace
{
    public class ExternalField : InspectorField
    {
        [SerializeField]
        private Button button;

        ExternalSetting ext;

        public override void Initialize()
        {
            base.Initialize();
        }

        public override bool SupportsType(Type type)
        {
            return type == typeof(ExternalSetting);
        }

        protected override void OnBound()
        {
            base.OnBound();

            ext = (ExternalSetting)Value;

            // Clearing first keeps rebinding from stacking the handlers of earlier settings.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(ext.onClick);

            button.GetComponentInChildren<Text>().text = ext.buttonText;
        }

        protected override void OnSkinChanged()
        {
            base.OnSkinChanged();
        }

        public override void Refresh()
        {
            base.Refresh();
        }
    }
}
