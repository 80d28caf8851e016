/*
 * Stand-in for the M2Mqtt client library, which no registry here serves: only the members that
 * MqttConn calls, doing the MQTT 3.1.1 work through MQTTnet's client on port 1883 of the broker host.
 */
using System;
using System.Buffers;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    public class MqttClient
    {
        private readonly string brokerHostName;
        private readonly IMqttClient client = new MqttClientFactory().CreateMqttClient();

        public bool IsConnected => client.IsConnected;

        public event EventHandler<MqttMsgPublishEventArgs> MqttMsgPublishReceived;

        // Raised on its own task, so a handler may connect and subscribe again on this client.
        public event EventHandler ConnectionClosed;

        public MqttClient(string brokerHostName)
        {
            this.brokerHostName = brokerHostName;
            client.ApplicationMessageReceivedAsync += e =>
            {
                MqttMsgPublishReceived?.Invoke(this, new MqttMsgPublishEventArgs(
                    e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ToArray()));
                return Task.CompletedTask;
            };
            client.DisconnectedAsync += e =>
            {
                if (e.ClientWasConnected)
                {
                    Task.Run(() => ConnectionClosed?.Invoke(this, EventArgs.Empty));
                }
                return Task.CompletedTask;
            };
        }

        /// <summary>
        /// Returns nothing here, unlike M2Mqtt, whose Connect returns the broker's connect return
        /// code as a byte.
        /// </summary>
        public void Connect(string clientId, string username, string password, bool cleanSession, ushort keepAlivePeriod)
        {
            MqttClientOptions options = new MqttClientOptionsBuilder()
                .WithTcpServer(brokerHostName, 1883)
                .WithProtocolVersion(MqttProtocolVersion.V311)
                .WithClientId(clientId)
                .WithCredentials(username, password)
                .WithCleanSession(cleanSession)
                .WithKeepAlivePeriod(TimeSpan.FromSeconds(keepAlivePeriod))
                .Build();
            client.ConnectAsync(options).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns nothing here, unlike M2Mqtt, where Subscribe and Unsubscribe return the message
        /// id.
        /// </summary>
        public void Subscribe(string[] topics, byte[] qosLevels)
        {
            MqttClientSubscribeOptionsBuilder builder = new MqttClientSubscribeOptionsBuilder();
            for (int i = 0; i < topics.Length; i++)
            {
                builder.WithTopicFilter(topics[i], (MqttQualityOfServiceLevel)qosLevels[i]);
            }
            client.SubscribeAsync(builder.Build()).GetAwaiter().GetResult();
        }

        public void Unsubscribe(string[] topics)
        {
            MqttClientUnsubscribeOptionsBuilder builder = new MqttClientUnsubscribeOptionsBuilder();
            foreach (string topic in topics)
            {
                builder.WithTopicFilter(topic);
            }
            client.UnsubscribeAsync(builder.Build()).GetAwaiter().GetResult();
        }

        public void Disconnect()
        {
            client.DisconnectAsync().GetAwaiter().GetResult();
        }
    }
}

namespace uPLibrary.Networking.M2Mqtt.Messages
{
    /// <summary>
    /// Holds only topic and payload, unlike M2Mqtt's class, which also carries the duplicate, QoS
    /// and retain flags.
    /// </summary>
    public class MqttMsgPublishEventArgs : EventArgs
    {
        public string Topic { get; }
        public byte[] Message { get; }

        public MqttMsgPublishEventArgs(string topic, byte[] message)
        {
            Topic = topic;
            Message = message;
        }
    }
}
