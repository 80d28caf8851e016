using System;
using System.Text;
using System.Collections.Generic;
using System.Collections.Concurrent;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    public class MqttConn : IDisposable
    {
        private string _password;
        private MqttClient client;
        public MqttInit init;

        public delegate void CommLineGelegate(string Topic, string CommLine);

        public CommLineGelegate CommLineEvent;
        public List<string> topics = new List<string>();

        public MqttConn(MqttInit init)
        {
            this.init = init;
            client = new MqttClient(init.brokerUrl);

            // register to message received 
            client.MqttMsgPublishReceived += client_recvMsg;

            // ConnectionClosed
            client.ConnectionClosed += client_connectLose;

        }

        public void Connect(string passWord,bool CleanSession)
        {
            _password = passWord;
            Connect("Token", passWord, CleanSession);
        }
      
        private void Connect(string mode, string passWord, bool CleanSession)
        {
            // Locks the client so a manual connect and a reconnect from the close event do not
            // overlap.
            lock (client)
            {
                //userName 设置为 "{mode}|{accessKey}|{instanceId}"
                string userName = mode + "|" + init.accessKey + "|" + init.instanceId;
                //password 设置为 token
                try
                {
                    // A failed connect is only printed, and MqttConfig.IsMqttConnectedAndRunning
                    // tells success from failure; the 60 is the keep-alive period in seconds.
                    client.Connect(init.clientId, userName, passWord, CleanSession, 60);
                    MqttConfig.IsMqttConnectedAndRunning = true;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }

                // Registers the reconnect action once per instance in a static map, so later
                // connects leave the first one in place and each connection is kept alive by that
                // map until Dispose removes it.
                if (!ReConns.ContainsKey(this))
                {
                    ReConns.TryAdd(this, password => Connect(password, false));
                }

            }

        }
        /// <summary>
        /// Storing the new password before disconnecting lets the close handler reconnect with the
        /// refreshed token.
        /// </summary>
        public void ReConnect(string password)
        {
            _password = password;
            //刷新token
            client.Disconnect();

        }
        private static ConcurrentDictionary<MqttConn, Action<string>> ReConns
            = new ConcurrentDictionary<MqttConn, Action<string>>();

        public void Subscribe(params string[] subArray)
        {
            if(subArray == null)
            {
                return;
            }
            // Every new topic gets QoS 0; a topic that is already known is passed over.
            List<string> newTopics = new List<string>();
            for (int i = 0; i < subArray.Length; i++)
            {
                if (topics.Contains(subArray[i]))
                {
                    continue;
                }
                else
                {
                    topics.Add(subArray[i]);
                    newTopics.Add(subArray[i]);
                }
               
            }
            if (newTopics.Count == 0)
            {
                return;
            }
            client.Subscribe(newTopics.ToArray(), new byte[newTopics.Count]);
        }

        public void UnSubscribe()
        {
            client.Unsubscribe(topics.ToArray());
            // Clears the list so a later drop does not subscribe again to these topics.
            topics = new List<string>();
        }



        // Handles Published msg from broker
        void client_recvMsg(object sender, MqttMsgPublishEventArgs e)
        {


            if (CommLineEvent != null)
            {
                CommLineEvent(e.Topic, Encoding.UTF8.GetString(e.Message));
            }
        }

        
        void client_connectLose(object sender, EventArgs e)
        {
            MqttConfig.IsMqttConnectedAndRunning = false;
            // A disposed instance has no entry and stays closed.
            if (!ReConns.ContainsKey(this))
            {
                return;
            }
            Console.WriteLine("Connect Lost,Try Reconnect");
            // Runs on the library's close event: reconnects with the last stored password and a
            // non-clean session, then, if that connect succeeded, subscribes again to every
            // recorded topic at QoS 0.
            ReConns[this]?.Invoke(_password);
            if (topics.Count ==0 || !client.IsConnected)
            {
                return;
            }
            byte[] byteArray = new byte[topics.Count];
            for (int i = 0; i < topics.Count; i++)
            {
                byteArray[i] = 0;
            }
            client.Subscribe(topics.ToArray(), byteArray);
        }

        public void Dispose()
        {
            ReConns.TryRemove(this, out _);
            client.Disconnect();
            MqttConfig.IsMqttConnectedAndRunning = false;
        }
    }


    

    public class MqttInit
    {
        public string instanceId;
        public string brokerUrl;
        public string accessKey;
        public string secretKey;

        // 摘要:
        //     父主题名，需自己按需求创建（Topic一定要在parentTopic下面）
        public string parentTopic;

        // 摘要:
        //     clientId建议使用机器mac地址或者设备唯一标识码等
        public string clientId;

        public MqttInit(string instanceId, string brokerUrl, string accessKey, string secretKey, string parentTopic, string clientId)
        {
            this.instanceId = instanceId;
            this.brokerUrl = brokerUrl;
            this.accessKey = accessKey;
            this.secretKey = secretKey;
            this.parentTopic = parentTopic;
            this.clientId = clientId;
        }
    }
}
