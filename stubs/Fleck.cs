// Stand-in for the Fleck WebSocket server library, which the package registry does not serve:
// only the members SynenoServer uses, handed on to websocket-sharp's server.
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        void Send(string message);
        void Close();
    }

    public interface IWebSocketConnectionInfo
    {
        string Origin { get; }
    }

    public class WebSocketServer
    {
        private readonly WebSocketSharp.Server.WebSocketServer server;

        public WebSocketServer(string location)
        {
            server = new WebSocketSharp.Server.WebSocketServer(location);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            // Only the root path is served here, so other paths are refused; Fleck passes
            // connections on any path to config.
            server.AddWebSocketService<Behavior>("/", behavior => config(behavior.Connection));
            server.Start();
        }

        private class Connection : IWebSocketConnection, IWebSocketConnectionInfo
        {
            public WebSocket Socket;
            public string Origin { get; set; }
            public Action OnOpen { get; set; } = () => { };
            public Action OnClose { get; set; } = () => { };
            public Action<string> OnMessage { get; set; } = message => { };
            public IWebSocketConnectionInfo ConnectionInfo => this;

            public void Send(string message)
            {
                Socket.Send(message);
            }

            public void Close()
            {
                Socket.Close();
            }
        }

        private class Behavior : WebSocketBehavior
        {
            public readonly Connection Connection = new Connection();

            protected override void OnOpen()
            {
                Connection.Socket = Context.WebSocket;
                Connection.Origin = Context.Origin;
                Connection.OnOpen();
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                if (e.IsText) Connection.OnMessage(e.Data);
            }

            protected override void OnClose(CloseEventArgs e)
            {
                Connection.OnClose();
            }
        }
    }
}
