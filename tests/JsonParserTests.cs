using System.Collections.Generic;
using App;
using Xunit;

public class JsonParserTests
{
    [Fact]
    public void ParsesObjectArrayAndNumber()
    {
        Dictionary<string, object> v = JsonParser.ParseJson("{\"a\":[1,2.5,\"x\"]}");
        object[] a = (object[])v["a"];
        Assert.Equal(1, a[0]);
        Assert.Equal(2.5, a[1]);
        Assert.Equal("x", a[2]);
    }
}
