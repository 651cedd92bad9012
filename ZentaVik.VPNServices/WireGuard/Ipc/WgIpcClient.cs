/*
 * Talks to a WireGuard service over a named pipe looked up by config file. Each SendMessage
 * connects, writes one text message that ends with an empty line, and reads the reply until it
 * sees a blank line or the end of the stream. It then closes and disposes the pipe, so every
 * request uses a fresh connection. Replies are parsed into WgIpcMessage. Read and write failures
 * are written to debug output and yield null rather than an exception, but a failure to connect
 * still propagates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using ZentaVik.VPNServices.WireGuard.Service;

namespace ZentaVik.VPNServices.WireGuard.Ipc
{
    using ZalbeLio.Helpers;

    public class WgIpcClient
    {
        private readonly string _configFileUsed;

        public WgIpcClient(string configFile)
        {
            _configFileUsed = configFile;
        }

        private WgIpcMessage ReadMessage(NamedPipeClientStream pipeClient)
        {
            try
            {
                if (!pipeClient.IsConnected)
                {
                    return null;
                }

                // Collects raw bytes across reads, because the reply length is unknown until the
                // terminating blank line appears.
                var answer = new LinkedList<byte>();

                // Read all bytes from the pipe.
                var buffer = new byte[512];
                bool doubleBreak;
                do
                {
                    int read = pipeClient.Read(buffer, 0, buffer.Length);

                    if (read == 0)
                    {
                        // The stream ended with no bytes, so whatever has been collected so far is
                        // decoded as the reply.
                        break;
                    }

                    bool lastWasLineBreak = false;
                    if (answer.Count > 0)
                    {
                        // Carries the newline state across chunk boundaries, so a "\n" ending one
                        // read followed by a "\n" starting the next still counts as the
                        // terminator.
                        lastWasLineBreak = answer.Last() == '\n';
                    }

                    doubleBreak = false;
                    for (int i = 0; i < read; i++)
                    {
                        answer.AddLast(buffer[i]);
                        if (buffer[i] == '\n')
                        {
                            if (lastWasLineBreak)
                            {
                                doubleBreak = true;
                                // Stops at the second newline of the pair; any bytes after it in
                                // this buffer are dropped.
                                break;
                            }

                            lastWasLineBreak = true;
                        }
                        else
                        {
                            lastWasLineBreak = false;
                        }
                    }
                }
                while (!doubleBreak);


                // Build the ipc message
                return new WgIpcMessage(Encoding.UTF8.GetString(answer.ToArray()));
            }
            catch (Exception ex)
            {
                Debug.WriteLine(HelperFunctions.ExceptionDetails(ex));
                return null;
            }
        }

        public WgIpcMessage RequestWgStatusInformation()
        {
            // Sent as "get=1\n\n", because WgIpcMessage.ToString ends each line with a newline and
            // adds a final empty line.
            return SendMessage("get=1");
        }

        public WgIpcMessage SendMessage(WgIpcMessage message)
        {
            var pipe = Service.Service.GetPipe(_configFileUsed);

            // Connect to the remote pipe if requested.
            if (!pipe.IsConnected)
            {
                // Connect has no timeout here, so this call waits until the service's pipe is
                // available.
                pipe.Connect();
            }

            // An empty message is never written; the pipe is disposed right after connecting and
            // null is returned.
            if (message.MessageData == null || message.MessageData.Count() == 0)
            {
                pipe.Dispose();
                return null;
            }

            try
            {
                // Write the message to the pipe.
                var data = Encoding.UTF8.GetBytes(message.ToString());
                pipe.Write(data, 0, data.Length);
                pipe.Flush();

                return ReadMessage(pipe);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(HelperFunctions.ExceptionDetails(ex));

                return null;
            }
            finally
            {
                try
                {
                    // Runs after both success and failure, so every connection is released; errors
                    // while closing are ignored so they cannot replace the result.
                    if (pipe.IsConnected)
                    {
                        pipe.Close();
                    }

                    pipe.Dispose();
                }
                catch
                {
                }
            }
        }

        public WgIpcMessage SendMessage(IEnumerable<string> messageData)
        {
            return SendMessage(new WgIpcMessage(messageData));
        }

        public WgIpcMessage SendMessage(string messageData)
        {
            return SendMessage(new List<string> { messageData });
        }

        public delegate void MessageReceivedDelegate(WgIpcMessage message);
    }
}
