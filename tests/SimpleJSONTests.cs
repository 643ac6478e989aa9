/*
 * Checks the SimpleJSON node tree end to end: parsing standard JSON, reading children through
 * indexers and As conversions, writing text back with ToString, building nodes by assigning
 * through missing keys, and editing with Add and Remove. The expected strings show that ToString
 * quotes every scalar, so numbers, booleans and null come back as strings, and that this output
 * parses back to the same text.
 */
using SimpleJSON;
using Xunit;

public class SimpleJSONTests
{
    [Fact]
    public void ParseReadsStandardJsonAndToStringWritesItBackQuoted()
    {
        JSONNode node = JSON.Parse(" {\"s\": \"a\\\"b\\\\\\n\\u0041\", \"n\": -1.5e2, \"t\": true, \"z\": null, \"a\": [1, {\"k\": \"v\"}], \"o\": {}} ");
        Assert.Equal("a\"b\\\nA", node["s"].Value);
        Assert.Equal(-150f, node["n"].AsFloat);
        Assert.True(node["t"].AsBool);
        // Null is kept as a text node and is quoted like any string.
        Assert.Equal("\"null\"", node["z"].ToString());
        Assert.Equal("{\"s\":\"a\\\"b\\\\\\nA\",\"n\":\"-1.5e2\",\"t\":\"true\",\"z\":\"null\",\"a\":[\"1\",{\"k\":\"v\"}],\"o\":{}}", node.ToString());
        Assert.Equal(node.ToString(), JSON.Parse(node.ToString()).ToString());
        // A missing value, or text left after the root value, makes Parse return null instead of
        // throwing.
        Assert.Null(JSON.Parse("{\"a\":}"));
        Assert.Null(JSON.Parse("[1] x"));
    }

    [Fact]
    public void HasKeyGivesTheIndexOfThatChild()
    {
        JSONNode node = JSON.Parse("{\"a\":1,\"b\":{\"c\":2}}");
        int index;
        Assert.True(node.HasKey("b", out index));
        // The out index reaches the same child through the integer indexer: "b" is second, so
        // index is 1.
        Assert.Same(node["b"], node[index]);
        // Only direct children count, so "c" inside "b" is not found from the root.
        Assert.False(node.HasKey("c", out index));
        Assert.False(node["missing"].HasKey("c", out index));
    }

    [Fact]
    public void WritingThroughMissingKeysBuildsTheNodesAsNodeCommunicatorDoes()
    {
        JSONNode messageNode = JSON.Create();
        JSONNode argNode = JSON.Create();
        argNode["appID"] = "SAXT_PROD";
        argNode["mobile"].AsBool = true;
        // Assigning at index 0 of the missing "args" makes it an array, while the named key under
        // "sortorder" makes an object.
        messageNode["args"][0] = argNode;
        messageNode["sortorder"]["class"].AsInt = 3;
        Assert.Equal("{\"args\":[{\"appID\":\"SAXT_PROD\",\"mobile\":\"true\"}],\"sortorder\":{\"class\":\"3\"}}", messageNode.ToString());

        // Reading a missing key adds nothing.
        Assert.Equal(string.Empty, messageNode["none"]["deeper"].Value);
        // Only args and sortorder were added; the read of "none" left no trace.
        Assert.Equal(2, messageNode.Count);
    }

    [Fact]
    public void AddReplacesAKeyAndRemoveTakesTheNodeOut()
    {
        JSONNode races = JSON.Parse("{\"7\":{\"rid\":7},\"8\":{\"rid\":8}}");
        races.Add("9", JSON.Parse("{\"rid\":9}"));
        // An existing key is replaced in place, so the count stays three and "7" keeps its first
        // position in the output.
        races.Add("7", JSON.Parse("{\"rid\":70}"));
        Assert.Equal(3, races.Count);
        Assert.Equal(70, races["7"]["rid"].AsInt);

        JSONNode eight = races["8"];
        // Remove returns the node it took out.
        Assert.Same(eight, races.Remove(eight));
        Assert.Equal("{\"7\":{\"rid\":\"70\"},\"9\":{\"rid\":\"9\"}}", races.ToString());

        JSONNode list = JSON.Parse("[1,2]");
        // On an array the key is not used and the value is appended.
        list.Add("ignored", "3");
        Assert.Same(list[0], list.Remove(list[0]));
        Assert.Equal("[\"2\",\"3\"]", list.ToString());
    }

    [Fact]
    public void AsArrayGivesTheListAndNullForAnObject()
    {
        JSONNode config = JSON.Parse("{\"SERVER\":{\"Slaves\":[{\"name\":\"n1\"},{\"name\":\"n2\"}]}}");
        JSONArray slaves = config["SERVER"]["Slaves"].AsArray;
        Assert.Equal(2, slaves.Count);
        Assert.Equal("n2", (string)slaves[1]["name"]);
        // An object read AsArray gives null, not an empty list.
        Assert.Null(config["SERVER"].AsArray);
    }
}
