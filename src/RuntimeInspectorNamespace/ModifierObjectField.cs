/*
 * Inspector field for `GameObject` values that lists one drawer per component. `Refresh` rebuilds
 * the component list from `Value`. It drops null components, any whose short type name appears in
 * `filterComponents`, and any with no member the inspector would expose. It then passes the list
 * to the inspector's optional `ComponentFilter`. `GenerateElements` draws what remains, and
 * unbinding empties the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using UnityEngine;
using UnityEngine.UI;

namespace RuntimeInspectorNamespace
{
    public class ModifierObjectField : ExpandableInspectorField
    {
        /// <summary>
        /// Compared with `GetType().Name`, so entries must be exact short type names.
        /// </summary>
        public string[] filterComponents = new string[] { "Transform", "MultiTags" };

        protected override int Length { get { return components.Count; } }

        public override bool SupportsType( Type type )
        {
            return type == typeof( GameObject );
        }

        protected override void OnBound()
        {
            base.OnBound();
        }

        protected override void OnUnbound()
        {
            base.OnUnbound();
            components.Clear();
        }

        protected override void GenerateElements()
        {
            if( components.Count == 0 )
                return;

            for( int i = 0; i < components.Count; i++ )
                CreateDrawerForComponent( components[i], null );
        }

        protected override void ClearElements()
        {
            base.ClearElements();
        }

        public override void Refresh()
        {
            base.Refresh();
            components.Clear();

            if( !RuntimeInspectorUtils.IsNull( Value ) )
            {
                GameObject value = (GameObject)Value;
                
                value.GetComponents( components );
                // Iterating backwards keeps `RemoveAt` from skipping the element that shifts into
                // the removed slot.
                for( int i = components.Count - 1; i >= 0; i-- )
                {
                    if( RuntimeInspectorUtils.IsNull( components[i] ) || filterComponents.Contains( components[i].GetType().Name ) || !HasAnything(components[i]) )
                        components.RemoveAt( i );
                }

                // The inspector-wide filter runs after the built-in filtering and may change the
                // list in place.
                if( Inspector.ComponentFilter != null )
                    Inspector.ComponentFilter( value, components );
            }
        }

        private List<Component> components = new List<Component>( 8 );
        /// <summary>
        /// Returns on the first exposable member; a type with none returns false and is hidden.
        /// </summary>
        public bool HasAnything(Component comp)
        {
            foreach( MemberInfo member in RuntimeInspectorUtils.GetAllVariables( comp.GetType() ) )
            {
                if( RuntimeInspectorUtils.ShouldExposeInInspector( member, false ) )
                {
                    return true;
                }
            }
            return false;
        }
    }
}
