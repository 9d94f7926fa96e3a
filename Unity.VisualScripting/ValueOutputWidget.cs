/*
 * Draws a value output port. Types that allow null are white, others take the type colour, and
 * handle icons come from the output icon sets by type.
 */
using UnityEngine;

namespace Unity.VisualScripting
{
    [Widget(typeof(ValueOutput))]
    public class ValueOutputWidget : UnitOutputPortWidget<ValueOutput>
    {
        protected override bool colorIfActive => true;

        public override Color color => unit.type.AllowsNull() ? Color.white : unit.typeColor;

        /// <summary>
        /// A null icon collection gives a null texture.
        /// </summary>
        protected override Texture handleTextureConnected => show ? BoltFlow.Icons.valueOutConnected?[unit.type].node : BoltFlow.Icons.valueOutConnectedSolid?[unit.type].node;

        protected override Texture handleTextureUnconnected => show ? BoltFlow.Icons.valueOutUnconnected?[unit.type].node : BoltFlow.Icons.valueOutUnconnectedSolid?[unit.type].node;
    }
}
