/*
 * The value port widgets pick colour and handle texture by port type, and the
 * input widget's inspector metadata reaches the unit's stored default value for its port.
 */
using System.Collections.Generic;
using Unity.VisualScripting;
using UnityEngine;
using Xunit;

/// <summary>
/// Checks the value input and output widgets, each wrapping a port backed by a defaults dictionary.
/// Colour follows the port's type colour for int and float, but is white for int? and string. The
/// handle texture name combines connection state, a Solid suffix when show is false, and the type
/// name.
/// </summary>
public class ValuePortWidgetTests
{
    [Fact]
    public void InputWidgetColoursByTypeAndEditsTheStoredDefault()
    {
        // The two ports share this dictionary, so the test can read back what the inspector
        // metadata writes.
        var defaults = new Dictionary<string, object>();
        var count = new ValueInputWidget { unit = new ValueInput("count", typeof(int), defaults), connected = true };
        var name = new ValueInputWidget { unit = new ValueInput("name", typeof(int?), defaults) };

        Assert.Equal(count.unit.typeColor, count.color);
        Assert.Equal(Color.white, name.color);
        Assert.Equal("valueInConnected:Int32", count.handleTexture.name);
        // Hiding the widget should switch the handle to its Solid variant.
        count.show = false;
        Assert.Equal("valueInConnectedSolid:Int32", count.handleTexture.name);

        var metadata = count.FetchInspectorMetadata();
        Assert.True(count.inspectorShown);
        // Writing through the metadata should set defaults under the port's key, "count".
        metadata.value = 7;
        Assert.Equal(7, defaults["count"]);
    }

    [Fact]
    public void OutputWidgetColoursByTypeAndPicksItsHandle()
    {
        var result = new ValueOutputWidget { unit = new ValueOutput("result", typeof(float), new Dictionary<string, object>()) };
        var text = new ValueOutputWidget { unit = new ValueOutput("text", typeof(string), new Dictionary<string, object>()), show = false };

        Assert.Equal(result.unit.typeColor, result.color);
        Assert.Equal(Color.white, text.color);
        Assert.Equal("valueOutUnconnected:Single", result.handleTexture.name);
        Assert.Equal("valueOutUnconnectedSolid:String", text.handleTexture.name);
    }
}
