/*
 * Runs a Fleck WebSocket server that lets clients control one shared PickPicture and receive its
 * frames. A JSON message with code OPEN starts capture using the VideoInfo in its body, and CLOSE
 * stops it; a failure is answered with OPEN_ERROR or CLOSE_ERROR carrying the exception message.
 * Each frame is broadcast to every open connection as a JSON header holding only the code,
 * followed by a binary message with the bytes. Capture is stopped when the last connection closes
 * or errors.
 */
using System;
using System.Collections.Generic;
using Fleck;
using Newtonsoft.Json;

namespace VisualBackground
{
    public class PictureSend
    {
        /// <summary>
        /// 采集对象
        /// </summary>
        public PickPicture pickPicture = new PickPicture();

        /// <summary>
        /// 设备集合
        /// </summary>
        List<IWebSocketConnection> webSocketConnections = new List<IWebSocketConnection>();

        public void Start(string port)
        {

            WebSocketServer webSocketServer = new WebSocketServer("ws://0.0.0.0:" + port, true);
            webSocketServer.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    lock (webSocketConnections) webSocketConnections.Add(socket);
                    Console.WriteLine("Open!");
                };
                socket.OnClose = () =>
                {
                    lock (webSocketConnections) webSocketConnections.Remove(socket);

                    // When no client remains, capture is stopped so the camera does not run for
                    // nobody.
                    if (webSocketConnections.Count==0)
                    {
                        pickPicture.stop();
                    }

                    Console.WriteLine("Close!");
                };
                socket.OnError = (ex) =>
                {
                    lock (webSocketConnections) webSocketConnections.Remove(socket);

                    if (webSocketConnections.Count == 0)
                    {
                        pickPicture.stop();
                    }

                    Console.WriteLine("error "+ex.ToString());
                };
                socket.OnMessage = message =>
                  {
                      var videoMsg=JsonConvert.DeserializeObject<VideoInfoMsg<VideoInfo>>(message);
                      // Codes other than OPEN and CLOSE are ignored.
                      if (videoMsg.Code==MsgType.OPEN)
                      {
                          try {
                              // Removing the handler before adding it keeps exactly one
                              // subscription across repeated OPEN messages, so frames are not sent
                              // twice.
                              pickPicture.OnDataCome -= Picture_OnDataCome;
                              pickPicture.OnDataCome += Picture_OnDataCome;
                              pickPicture.start(videoMsg.Body);
                          }
                          catch (Exception ex)
                          {
                              // The error is sent only to the socket that made the request.
                              VideoInfoMsg<string> errorMsg = new VideoInfoMsg<string>();
                              errorMsg.Code = MsgType.OPEN_ERROR;
                              errorMsg.Body = ex.Message;
                              socket.Send(JsonConvert.SerializeObject(errorMsg));
                          }
                      }
                      else if (videoMsg.Code == MsgType.CLOSE)
                      {
                          try
                          {
                              pickPicture.stop();
                          }
                          catch (Exception ex)
                          {
                              VideoInfoMsg<string> errorMsg = new VideoInfoMsg<string>();
                              errorMsg.Code = MsgType.CLOSE_ERROR;
                              errorMsg.Body = ex.Message;
                              socket.Send(JsonConvert.SerializeObject(errorMsg));

                          }
                      }
 

                  };
            });

        }

        /// <summary>
        /// Runs on the capture thread. The list is copied under the lock and the sends happen
        /// outside it, so connections joining or leaving do not disturb the iteration.
        /// </summary>
        private void Picture_OnDataCome(PickPicture camera,VideoInfo videoInfo, MsgType msgType,byte[] data)
        {
            List<IWebSocketConnection> connections;
            lock (webSocketConnections) connections = new List<IWebSocketConnection>(webSocketConnections);
            connections.ForEach(connection => {
                // Body stays null, so the header tells the client how to read the binary message
                // that follows; for a raw frame it serializes as {"Code":2,"Body":null}.
                VideoInfoMsg<Object> videoInfoMsg = new VideoInfoMsg<object>();
                videoInfoMsg.Code = msgType;
                connection.Send(JsonConvert.SerializeObject(videoInfoMsg));

                connection.Send(data);
            });
        }
    }
}
