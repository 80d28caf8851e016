/*
 * Runs an MQTTnet broker on loopback for each test and drives MqttConn against it through connect,
 * subscribe, unsubscribe, reconnect, a broker-side drop and dispose. Each login the broker
 * validates is queued as one line, and each line MqttConn raises through CommLineEvent is queued
 * as "topic: text". Tests read both queues through Take, so a missing login or message shows up as
 * null after a timeout instead of a hang.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Server;
using uPLibrary.Networking.M2Mqtt;
using Xunit;

public class MqttConnTests : IDisposable
{
    private readonly MqttServer server = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
        .WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).Build());
    private readonly BlockingCollection<string> logins = new BlockingCollection<string>();
    private readonly BlockingCollection<string> received = new BlockingCollection<string>();

    public MqttConnTests()
    {
        server.ValidatingConnectionAsync += e =>
        {
            // For Connect below this gives "client Token|key|instance token1 60": the last
            // MqttInit argument as client id, key and instance in the user name, the token as
            // password and a 60-second keep-alive.
            logins.Add($"{e.ClientId} {e.UserName} {e.Password} {e.KeepAlivePeriod}");
            return Task.CompletedTask;
        };
        // Blocks until the broker listens, so a test's first Connect cannot race its start.
        server.StartAsync().Wait();
    }

    public void Dispose() => server.StopAsync().Wait();

    private MqttConn Connect(params string[] topics)
    {
        var conn = new MqttConn(new MqttInit("instance", "127.0.0.1", "key", "secret", "a", "client"));
        conn.CommLineEvent += (topic, text) => received.Add(topic + ": " + text);
        conn.Connect("token1", true);
        conn.Subscribe(topics);
        return conn;
    }

    private void Publish(string topic, string text) => server.InjectApplicationMessage(new InjectedMqttApplicationMessage(
        new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(text).Build())).Wait();

    private static string Take(BlockingCollection<string> lines, int milliseconds = 5000) =>
        lines.TryTake(out string line, milliseconds) ? line : null;

    // Publishes until the message arrives, since a reconnect and its subscribe run on their own task.
    private void AssertReceivesAgain()
    {
        string line = null;
        // Up to 50 rounds of 100 ms each, so the reconnect gets about five seconds before the
        // assertion sees null.
        for (int i = 0; i < 50 && line == null; i++)
        {
            Publish("a/b", "again");
            line = Take(received, 100);
        }
        Assert.Equal("a/b: again", line);
    }

    [Fact]
    public void ConnectSendsTokenLoginAndOnlyPrintsAFailure()
    {
        using (Connect())
        {
            Assert.Equal("client Token|key|instance token1 60", Take(logins));
            Assert.True(MqttConfig.IsMqttConnectedAndRunning);
        }
        // With the broker gone, the second Connect must fail without throwing; the captured
        // console output shows the failure was printed instead.
        server.StopAsync().Wait();
        TextWriter stdout = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        using (Connect()) { }
        Console.SetOut(stdout);
        Assert.NotEqual("", output.ToString());
    }

    [Fact]
    public void SubscribeRecordsEachTopicOnceAndReceivesText()
    {
        using MqttConn conn = Connect("a/b");
        conn.Subscribe("a/c", "a/b");
        // A repeated topic and a null list add nothing, so the list keeps each topic once in
        // first-subscribed order.
        conn.Subscribe(null);
        Assert.Equal(new[] { "a/b", "a/c" }, conn.topics);
        // Non-ASCII text checks that the payload bytes turn back into the same string.
        Publish("a/c", "温度 21");
        Publish("a/b", "on");
        Assert.Equal("a/c: 温度 21", Take(received));
        Assert.Equal("a/b: on", Take(received));
    }

    [Fact]
    public void UnSubscribeStopsMessages()
    {
        using MqttConn conn = Connect("a/b", "a/c");
        conn.UnSubscribe();
        Assert.Empty(conn.topics);
        Publish("a/b", "off");
        Assert.Null(Take(received, 500));
    }

    [Fact]
    public void ReConnectLogsInWithTheNewTokenAndSubscribesAgain()
    {
        using MqttConn conn = Connect("a/b");
        // Drains the first login so the next Take sees only the one from the reconnect.
        Take(logins);
        conn.ReConnect("token2");
        Assert.Equal("client Token|key|instance token2 60", Take(logins));
        AssertReceivesAgain();
    }

    [Fact]
    public void DropReconnectsWithTheLastTokenAndSubscribesAgain()
    {
        using MqttConn conn = Connect("a/b");
        Take(logins);
        // The broker drops the client; MqttConn must log in again by itself, reusing token1.
        server.DisconnectClientAsync("client", MQTTnet.Protocol.MqttDisconnectReasonCode.ServerShuttingDown).Wait();
        Assert.Equal("client Token|key|instance token1 60", Take(logins));
        AssertReceivesAgain();
        // A drop while the broker stays down: the failed reconnect is only printed, nothing escapes.
        Exception escaped = null;
        EventHandler<UnobservedTaskExceptionEventArgs> onEscape = (sender, e) => escaped = e.Exception;
        TaskScheduler.UnobservedTaskException += onEscape;
        server.StopAsync().Wait();
        Thread.Sleep(1000);
        // Collecting and running finalizers makes any faulted task that nobody observed raise
        // UnobservedTaskException now, while the handler is still attached.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        TaskScheduler.UnobservedTaskException -= onEscape;
        Assert.Null(escaped);
    }

    [Fact]
    public void DisposeKeepsTheConnectionClosed()
    {
        MqttConn conn = Connect("a/b");
        Take(logins);
        conn.Dispose();
        Assert.False(MqttConfig.IsMqttConnectedAndRunning);
        // No login within a second shows that closing through Dispose does not start the reconnect
        // that a drop does.
        Assert.Null(Take(logins, 1000));
        Assert.Empty(server.GetClientsAsync().Result);
        Publish("a/b", "off");
        Assert.Null(Take(received, 500));
    }
}
