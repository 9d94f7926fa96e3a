/*
 * Draws a value input port on a graph node. Colour and handle icon are picked by port type, and
 * the inspector edits the unit's stored default value for this port's key.
 */
using UnityEngine;

namespace Unity.VisualScripting
{
    [Widget(typeof(ValueInput))]
    public class ValueInputWidget : UnitInputPortWidget<ValueInput>
    {
        protected override bool showInspector => metadata.hasAssignedValues || metadata.enabled;

        protected override bool colorIfActive => true;

        /// <summary>
        /// Types that allow null are drawn white; other types use the type's colour.
        /// </summary>
        public override Color color => unit.type.AllowsNull() ? Color.white : unit.typeColor;

        /// <summary>
        /// If the icon collection is null, the texture is null.
        /// </summary>
        protected override Texture handleTextureConnected => show ? BoltFlow.Icons.valueInConnected?[unit.type].node : BoltFlow.Icons.valueInConnectedSolid?[unit.type].node;

        protected override Texture handleTextureUnconnected => show ? BoltFlow.Icons.valueInUnconnected?[unit.type].node : BoltFlow.Icons.valueInUnconnectedSolid?[unit.type].node;

        public override Metadata FetchInspectorMetadata()
        {
            return Metadata.Get(unit, "defaultValues", FlowStyles.DefaultValuesOptions(unit)).Child(unit.key, dictionary: false);
        }
    }
}
