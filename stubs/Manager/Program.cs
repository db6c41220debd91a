// Stand-in for the device service and its dial-and-keys device: a WebSocket server on
// localhost (port 19010, subprotocol "json") that answers the add-in's activation,
// registration, subscription and context requests, and broadcasts the device events typed on
// standard input to the subscribers. It prints every message it receives (<-) and sends (->).
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Manager
{
    public class Program
    {
        private const String ActionPath = "/api/v1/integration/sdk/action";
        private static readonly object gate = new object();
        private static readonly Dictionary<String, String> integrationGuids = new Dictionary<String, String>();
        private static readonly List<String> subscribers = new List<String>();
        private static WebSocketServer server;
        private static int refusals;
        private static String currentTool = "";

        public static void Main(String[] args)
        {
            int port = 19010;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                {
                    port = Int32.Parse(args[i + 1]);
                }
                else if (args[i] == "--refuse")
                {
                    refusals = Int32.Parse(args[i + 1]);
                }
            }

            server = new WebSocketServer("ws://localhost:" + port);
            server.AddWebSocketService<Service>("/", service => service.Protocol = "json");
            server.Start();
            Console.WriteLine("listening on ws://localhost:" + port);

            String line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Command(line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            server.Stop();
        }

        /// <summary>
        /// turn option delta ratchetDelta, release, click taskId, wheel taskId delta.
        /// </summary>
        private static void Command(String[] words)
        {
            if (words.Length == 0)
            {
                return;
            }
            switch (words[0])
            {
                case "turn":
                    Broadcast("crown_turn_action", new JObject { ["currentTool"] = currentTool, ["currentToolOption"] = words[1], ["delta"] = words[2], ["ratchetDelta"] = words[3] });
                    break;
                case "release":
                    Broadcast("crown_touch_action", new JObject());
                    break;
                case "click":
                    Broadcast("controlid_click_action", new JObject { ["taskId"] = words[1], ["state"] = "down" });
                    Broadcast("controlid_click_action", new JObject { ["taskId"] = words[1], ["state"] = "up" });
                    break;
                case "wheel":
                    Broadcast("thumbwheel_turn_action", new JObject { ["taskId"] = words[1], ["state"] = "start", ["delta"] = words[2] });
                    Broadcast("thumbwheel_turn_action", new JObject { ["taskId"] = words[1], ["state"] = "stop", ["delta"] = "0" });
                    break;
                default:
                    Console.WriteLine("commands: turn <option> <delta> <ratchetDelta>, release, click <taskId>, wheel <taskId> <delta>, quit");
                    break;
            }
        }

        private static void Broadcast(String actionId, JObject parameters)
        {
            JObject message = new JObject
            {
                ["verb"] = "BROADCAST",
                ["path"] = ActionPath,
                ["payload"] = new JObject { ["actionId"] = actionId, ["parameters"] = parameters }
            };
            String[] ids;
            lock (gate)
            {
                ids = subscribers.ToArray();
            }
            foreach (String id in ids)
            {
                Send(message, id);
            }
        }

        private static void Send(JObject message, String sessionId)
        {
            String json = message.ToString(Formatting.None);
            Console.WriteLine("-> " + json);
            server.WebSocketServices["/"].Sessions.SendTo(json, sessionId);
        }

        /// <summary>
        /// Answers one request of the session that sent it.
        /// </summary>
        private static void Receive(String json, String sessionId)
        {
            Console.WriteLine("<- " + json);
            JObject request = JObject.Parse(json);
            String verb = (String)request["verb"];
            String path = (String)request["path"];
            JObject payload = request["payload"] as JObject ?? new JObject();
            if (verb == "SUBSCRIBE" && path == ActionPath)
            {
                lock (gate)
                {
                    subscribers.Add(sessionId);
                }
                return;
            }
            if (verb != "SET")
            {
                return;
            }

            JObject reply = new JObject { ["verb"] = "SET", ["path"] = path, ["result"] = new JObject { ["code"] = "SUCCESS" } };
            if (path == "/api/v1/integration/activate")
            {
                lock (gate)
                {
                    if (refusals > 0)
                    {
                        refusals--;
                        reply["result"]["code"] = "INVALID_ARG";
                    }
                    else
                    {
                        String id = (String)payload["id"] ?? "";
                        if (!integrationGuids.ContainsKey(id))
                        {
                            integrationGuids[id] = Guid.NewGuid().ToString();
                        }
                        reply["payload"] = new JObject
                        {
                            ["sdkType"] = payload["sdkType"],
                            ["integrationGuid"] = integrationGuids[id],
                            ["instanceGuid"] = Guid.NewGuid().ToString()
                        };
                    }
                }
            }
            else if (path == "/api/v1/events/update")
            {
                currentTool = (String)payload["context"] ?? "";
            }
            Send(reply, sessionId);
        }

        public class Service : WebSocketBehavior
        {
            protected override void OnMessage(MessageEventArgs e)
            {
                try
                {
                    Receive(e.Data, ID);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
            }

            protected override void OnClose(CloseEventArgs e)
            {
                lock (gate)
                {
                    subscribers.Remove(ID);
                }
            }
        }
    }
}
