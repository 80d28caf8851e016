/*
 * Connects with the token in args[1], subscribes to the remaining arguments as topics, then prints
 * and logs each received line until Enter is pressed.
 */
using System;
using System.Linq;
using M2Mqtt;
using uPLibrary.Networking.M2Mqtt;

// Usage: dotnet run --project example -- BROKER_HOST TOKEN TOPIC [TOPIC...]
var conn = new MqttConn(new MqttInit("instanceId", args[0], "accessKey", "secretKey", "parentTopic", "example"));
conn.CommLineEvent += (topic, text) =>
{
    Console.WriteLine(topic + ": " + text);
    PLogs.Info("Example", topic + ": " + text);
};
conn.Connect(args[1], true);
conn.Subscribe(args.Skip(2).ToArray());
Console.ReadLine();
conn.Dispose();
