/*
 * Lets a later launch hand its arguments to the running instance over a local named pipe.
 * StreamString frames each message as a two-byte big-endian length followed by UTF-16 bytes. Pipe
 * runs a server thread that reads one message per connection and passes it to MainForm.ProcessArgs
 * until it receives "Exit". PipeExist detects a listening server, and SendMessage delivers one
 * message to it.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using FTPRushCore;

namespace FTPRushDesktop
{
    public class StreamString
    {
        private Stream ioStream;
        private System.Text.UnicodeEncoding streamEncoding;

        public StreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new System.Text.UnicodeEncoding();
        }

        public string ReadString()
        {
            int len = 0;
            // The length prefix is big-endian: bytes 0x00 and 0x0A give 10, which decodes to 5
            // UTF-16 characters.
            len = ioStream.ReadByte() * 256;
            len += ioStream.ReadByte();
            // ReadByte returns -1 at end of stream: a client that sent nothing sent an empty
            // string.
            if (len < 0)
                return string.Empty;
            byte[] inBuffer = new byte[len];
            // A single Read may return fewer bytes than len, so it reads on until all have come
            // or the stream ends.
            for (int read = 0, got = 1; read < len && got > 0; read += got)
                got = ioStream.Read(inBuffer, read, len - read);

            return streamEncoding.GetString(inBuffer);
        }

        public int WriteString(string outString)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;
            // The prefix holds at most 65535 bytes, so longer text is cut to that many bytes,
            // while the return value still counts the full encoded length plus the two prefix
            // bytes.
            if (len > UInt16.MaxValue)
            {
                len = UInt16.MaxValue;
            }
            ioStream.WriteByte((byte)(len / 256));
            ioStream.WriteByte((byte)(len & 255));
            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();

            return outBuffer.Length + 2;
        }
    } //StreamString

    public static class Pipe
    {
        /// <summary>
        /// Created once, and Thread.Start throws if called a second time, so StartServer can be
        /// used only once per process; as a foreground thread it keeps the process alive until
        /// "Exit" ends its loop.
        /// </summary>
        static Thread server = new Thread(ServerThread);

        static void ServerThread(object data)
        {
            // Allowing a single server instance means only one client is served at a time.
            NamedPipeServerStream pipeServer =
                new NamedPipeServerStream("FTPRushPipe", PipeDirection.InOut, 1);

            while (true)
            {
                try
                {
                    pipeServer.WaitForConnection();

                    StreamString ss = new StreamString(pipeServer);
                    string clientData = ss.ReadString();
                    if (clientData == "Exit")
                        break;
                    // Runs on the pipe thread, not the UI thread.
                    MainForm.ProcessArgs(clientData);
                }
                catch (System.Exception ex)
                {
                    Rush.Log(LogFrom.Pipe, LogLevel.Error, ex.Message);
                }
                finally
                {
                    if (pipeServer.IsConnected)
                    {
                        // Disconnecting is required before the same server stream can wait for the
                        // next client; it also runs when the loop breaks on "Exit".
                        pipeServer.Disconnect();
                    }
                }
            }
            pipeServer.Dispose();
        }

        public static void StartServer()
        {
            server.Start();
        }

        public static void StopServer()
        {
            // Sending "Exit" as a client is what wakes the blocked WaitForConnection so the server
            // loop can end.
            SendMessage("Exit");
        }

        public static bool SendMessage(string str)
        {
            try
            {
                using NamedPipeClientStream pipeClient =
                        new NamedPipeClientStream(".", "FTPRushPipe",
                            PipeDirection.InOut, PipeOptions.None,
                            TokenImpersonationLevel.Impersonation);
                // A zero timeout makes the call fail at once when no server is free, and the catch
                // then returns false.
                pipeClient.Connect(0);
                StreamString ss = new StreamString(pipeClient);
                ss.WriteString(str);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        public static bool PipeExist()
        {
            try
            {
                using NamedPipeClientStream test = new NamedPipeClientStream(".", "FTPRushPipe",
                               PipeDirection.InOut, PipeOptions.None,
                               TokenImpersonationLevel.Impersonation);
                // A successful connect within 10 ms means another instance is listening; the
                // connection is closed at once, so it frees the server's single slot.
                test.Connect(10);

                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
