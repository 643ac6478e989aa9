/*
 * Checks socket.io text packets of the form type:id:endpoint:data as the message classes encode
 * and decode them. Event messages write a JSON object with name and args, acknowledge messages
 * split an id from a JSON array of arguments, and each Deserialize fills Type, AckId, Endpoint and
 * MessageText.
 */
using SimpleJSON;
using SocketIOClient.Messages;
using Xunit;

public class SocketIOMessageTests
{
    [Fact]
    public void EventMessageWritesNameAndArgsAndAsksForAckDataWithPlus()
    {
        JSONNode info = JSON.Create();
        info["args"][0]["appID"] = "SAXT_PROD";
        // With no ack asked for, the id and endpoint fields are empty, giving the "5:::" prefix.
        Assert.Equal("5:::{\"name\":\"clientinfo\",\"args\":[{\"appID\":\"SAXT_PROD\"}]}",
            new EventMessage("clientinfo", info, string.Empty, false).Encoded);

        JSONNode join = JSON.Create();
        join["args"][0] = "SAXT_PROD|12schedule_json";
        // The last argument asks for an ack; with AckId 3 the id field is written "3+", asking the
        // server to send data back with the ack.
        EventMessage message = new EventMessage("joinWithSync", join, string.Empty, true);
        message.AckId = 3;
        Assert.Equal("5:3+::{\"name\":\"joinWithSync\",\"args\":[\"SAXT_PROD|12schedule_json\"]}", message.Encoded);
    }

    [Fact]
    public void AcknowledgeMessageReadsIdAndArguments()
    {
        // The data part of an ack packet is the acked id, a plus and a JSON array of arguments.
        AcknowledgeMessage ack = AcknowledgeMessage.Deserialize(
            "6:::1+[\"SAXT_PROD|12schedule_json\",{\"ACK\":[{\"cachePath\":\"http://static.sailing-data.example/nodejs/cache\",\"currentSync\":42}]}]");
        Assert.Equal(1, ack.AckId);
        Assert.Equal(2, ack.Args.Count);
        Assert.Equal("SAXT_PROD|12schedule_json", ack.Args[0].Value);
        Assert.Equal(42, ack.Args[1]["ACK"][0]["currentSync"].AsInt);

        // Without the plus and array only the id is read, and Args is empty rather than null.
        ack = AcknowledgeMessage.Deserialize("6:::4");
        Assert.Equal(4, ack.AckId);
        Assert.Equal(0, ack.Args.Count);
    }

    [Fact]
    public void DeserializeSplitsTypeIdEndpointAndData()
    {
        // Only the first three colons split the packet, so the colon inside the text stays in
        // MessageText, and the "+" is dropped from AckId.
        Message msg = TextMessage.Deserialize("3:5+:/chat:hello: world");
        Assert.Equal(eSocketIOMessageTypes.TextMessage, msg.Type);
        Assert.Equal(5, msg.AckId);
        Assert.Equal("/chat", msg.Endpoint);
        Assert.Equal("hello: world", msg.MessageText);

        msg = EventMessage.Deserialize("5:::{\"name\":\"channelUpdate\",\"args\":[{\"sync\":3}]}");
        // An empty id field gives AckId -1.
        Assert.Equal(-1, msg.AckId);
        Assert.Equal(3, JSON.Parse(msg.MessageText)["args"][0]["sync"].AsInt);

        Assert.Equal(eSocketIOMessageTypes.Disconnect, DisconnectMessage.Deserialize("0::").Type);
        Assert.Equal(eSocketIOMessageTypes.Connect, ConnectMessage.Deserialize("1::").Type);
        Assert.Equal("{\"a\":1}", JSONMessage.Deserialize("4:::{\"a\":1}").MessageText);
        Assert.Equal("reason", ErrorMessage.Deserialize("7:::reason").MessageText);
        // A fresh Heartbeat has empty id, endpoint and data fields.
        Assert.Equal("2:::", new Heartbeat().Encoded);
    }
}
