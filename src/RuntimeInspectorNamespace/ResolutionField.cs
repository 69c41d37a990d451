/*
 * Dropdown editor for `GraphicSettings.Resolution`. On binding, it fills the options from
 * `Screen.resolutions` and caches the labels and converted values per bound type in static
 * dictionaries that every instance shares. A selected index is mapped back through `currValues`,
 * and `Refresh` selects the entry equal to the current `Value`. `Initialize` must run before
 * selection changes reach `Value`.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static GraphicSettings;

namespace RuntimeInspectorNamespace
{	
	public class ResolutionField : InspectorField
	{
		/// <summary>
		/// Shared caches keyed by the bound type; for each key, the two lists are index-aligned,
		/// with the label at i matching the value at i.
		/// </summary>
		private static Dictionary<Type, List<string>> names = new Dictionary<Type, List<string>>();
		private static Dictionary<Type, List<object>> vals = new Dictionary<Type, List<object>>();

		#pragma warning disable 0649
		[SerializeField]
		private Image background;

		[SerializeField]
		private Image dropdownArrow;

		[SerializeField]
		private RectTransform templateTransform;

		[SerializeField]
		private Image templateBackground;

		[SerializeField]
		private Image templateCheckmark;

		[SerializeField]
		private Text templateText;

		[SerializeField]
		private Dropdown input;
		#pragma warning restore 0649

		private List<string> currNames;
		private List<object> currValues;

		public override void Initialize()
		{
			base.Initialize();
			input.onValueChanged.AddListener( OnValueChanged );
		}

		public override bool SupportsType( Type type )
		{
			return type == typeof( GraphicSettings.Resolution );
		}

		protected override void OnBound()
		{
			base.OnBound();

			// Both lists are rebuilt if either cache entry is missing.
			if( !names.TryGetValue( BoundVariableType, out currNames ) || !vals.TryGetValue( BoundVariableType, out currValues ) )
			{
				currNames = new List<string>();
				currValues = new List<object>();


				foreach( var res in Screen.resolutions )
				{
					currNames.Add( res.ToString() );
					currValues.Add( GraphicSettings.Resolution.FromUnity( res ) );
				}

				names[BoundVariableType] = currNames;
				vals[BoundVariableType] = currValues;

			}


			input.ClearOptions();
			input.AddOptions( currNames );
		}

		private void OnValueChanged( int input )
		{
			// The dropdown's option order matches `currValues`, so the option index selects the
			// value directly.
			Value = currValues[input];
		}

		protected override void OnSkinChanged()
		{
			base.OnSkinChanged();

			Vector2 pos = templateTransform.sizeDelta;
			// Only the template height follows the skin's line height; its width is kept.
			pos.y = Skin.LineHeight;
			templateTransform.sizeDelta = pos;

			background.color = Skin.InputFieldNormalBackgroundColor;
			dropdownArrow.color = RuntimeInspectorUtils.Tint( Skin.TextColor, 0.1f );

			SkinUtils.SetSkinInputFieldText( input.captionText, Skin );
			SkinUtils.SetSkinInputFieldText( templateText, Skin );
			templateBackground.color = RuntimeInspectorUtils.Tint( Skin.InputFieldNormalBackgroundColor, 0.075f );
			templateCheckmark.color = Skin.ToggleCheckmarkColor;
		}

		public override void Refresh()
		{
			base.Refresh();
			// If no cached entry equals `Value`, the dropdown keeps its previous selection.
			int currValIndex = currValues.IndexOf( Value );
			if( currValIndex != -1 )
				input.value = currValIndex;
		}
	}
}
