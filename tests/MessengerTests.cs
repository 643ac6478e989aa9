/*
 * Checks that Messenger<string>.Broadcast throws, with "no listener" in its message, while an
 * event has no listener.
 */
using System;
using Xunit;

public class MessengerTests
{
    [Fact]
    public void BroadcastWithoutListenerThrows()
    {
        string received = null;
        Callback<string> listener = s => received = s;
        Exception e = Assert.ThrowsAny<Exception>(() => Messenger<string>.Broadcast("test only event", "x"));
        Assert.Contains("no listener", e.Message);

        // With a listener added, the broadcast delivers the value.
        Messenger<string>.AddListener("test only event", listener);
        Messenger<string>.Broadcast("test only event", "x");
        Assert.Equal("x", received);

        Messenger<string>.RemoveListener("test only event", listener);
        // Removing the only listener makes a broadcast throw again.
        Assert.ThrowsAny<Exception>(() => Messenger<string>.Broadcast("test only event", "y"));
    }
}
