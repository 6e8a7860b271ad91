using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using FTPRushCore.Models;
using FTPRushCore.Protocol;
using Newtonsoft.Json;
using Xunit;

namespace FTPRush.Tests
{
    /// <summary>
    /// The DropBox, OneDrive and Wing web client sites, through the program's own clients, against
    /// stubs/webservers.
    /// </summary>
    public sealed class WebServiceTests : IDisposable
    {
        private readonly TestFolder _folder = new TestFolder();
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets fresh servers and a fresh
        /// folder, and Dispose stops the servers.
        /// </summary>
        private readonly WebServers _server = new WebServers();
        private AbstractClient _local;

        public void Dispose()
        {
            _server.Dispose();
        }

        private async Task<AbstractClient> SignIn(Server server)
        {
            // Stored in a field because DoEveryJob and the upload test copy to and from this local
            // client.
            _local = ProtocolHelper.CreateClient(Server.Local);
            await _local.Login(Server.Local);
            var client = ProtocolHelper.CreateClient(server);
            await client.Login(server);
            return client;
        }

        private static void AssertSameFile(string expected, string actual)
        {
            Assert.True(File.ReadAllBytes(expected).SequenceEqual(File.ReadAllBytes(actual)), actual);
        }

        private string LocalFile(string name, int size)
        {
            var bytes = new byte[size];
            // Seeding with the size makes the content the same on every run while still varying
            // from byte to byte.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(_folder.Folder + name, bytes);
            return _folder.Folder + name;
        }

        /// <summary>
        /// List, create, upload (big enough for the service's sessions or chunks), rename, expire
        /// the sign-in and go on, download, delete; the server's disk is checked at each step.
        /// </summary>
        private async Task DoEveryJob(AbstractClient client, int bigSize)
        {
            var big = LocalFile("big.bin", bigSize);
            var small = LocalFile("small.txt", 1000);
            // The service's root must start out empty, which the final check relies on.
            Assert.Empty(await client.ListDir("/"));

            await client.CreateDirectory("/docs/");
            await WebServers.Copy(_local, client, big, "/docs/big.bin");
            await WebServers.Copy(_local, client, small, "/small.txt");
            AssertSameFile(big, _server.OnDisk("/docs/big.bin"));
            AssertSameFile(small, _server.OnDisk("/small.txt"));
            var listed = await client.ListDir("/docs/");
            Assert.Equal(bigSize, listed.Single(f => f.Name == "big.bin" && !f.Dir).Size);

            await client.RenameFile("/small.txt", "/docs/moved.txt");
            Assert.True(File.Exists(_server.OnDisk("/docs/moved.txt")));
            // After the sign-in expires, the listing must still succeed, so the client has to sign
            // in again on its own.
            _server.Expire();
            Assert.Equal("docs", (await client.ListDir("/")).Single().Name);
            await WebServers.Copy(client, _local, "/docs/big.bin", _folder.Folder + "back.bin");
            AssertSameFile(big, _folder.Folder + "back.bin");
            Assert.False(await client.DirectoryExist("/missing/"));

            await client.DeleteFile("/docs/moved.txt");
            Assert.False(File.Exists(_server.OnDisk("/docs/moved.txt")));
            await client.DeleteDir("/docs/");
            // Deleting the folder must also remove what is still in it: big.bin is never deleted
            // on its own.
            Assert.Empty(Directory.GetFileSystemEntries(_server.Root));
        }

        [Fact]
        public async Task DropBoxSignsInThroughTheBrowserAndDoesEveryJob()
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            // The ':' separator matches Unix-style PATH lists, so the stub browser is found before
            // any real browser.
            Environment.SetEnvironmentVariable("PATH", WebServers.Stubs + "webservers/browser:" + path);
            try
            {
                var server = new Server { Protocol = ServerProtocol.DropBox };
                var client = await SignIn(server);
                Assert.True(client.IsConnected());
                Assert.False(string.IsNullOrEmpty(server.RefreshToken));
                Assert.Equal("test@example.com", client.UserName);
                // 5 MiB plus 200000 bytes is more than one upload chunk, so the file goes up in
                // several parts.
                await DoEveryJob(client, 5 * 1048576 + 200000);
                // A folder longer than a page of the listing is read to its end.
                for (int i = 0; i < 250; i++)
                {
                    File.WriteAllText(_server.OnDisk("/" + i), "");
                }
                // 250 entries are more than one page of the listing, so all pages must be read to
                // get the full count.
                Assert.Equal(250, (await client.ListDir("/")).Count);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public async Task OneDriveSignsInWithTheRefreshTokenAndDoesEveryJob()
        {
            var server = new Server { Protocol = ServerProtocol.OneDrive, RefreshToken = "stored" };
            var client = await SignIn(server);
            Assert.Equal("test@example.com", client.UserName);
            // The token is kept in the sites file only when the site remembers it.
            Assert.DoesNotContain("stored", JsonConvert.SerializeObject(server));
            server.SaveToken = true;
            Assert.Contains("stored", JsonConvert.SerializeObject(server));
            await DoEveryJob(client, 2 * 1048576);

            // Once the refresh token is refused too, the sign-in goes through the browser.
            _server.Expire(refreshToken: "stored");
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", WebServers.Stubs + "webservers/browser:" + path);
            try
            {
                Assert.Empty(await client.ListDir("/"));
                // A browser sign-in replaces the refused token with a new one.
                Assert.NotEqual("stored", server.RefreshToken);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public async Task WingWebSignsInWithTheSitePasswordAndDoesEveryJob()
        {
            var server = new Server { Protocol = ServerProtocol.WingWeb, Host = "127.0.0.1", Port = _server.Port, Username = "test", Password = "test" };
            await DoEveryJob(await SignIn(server), 2 * 1048576);
        }

        [Fact]
        public async Task WingWebWrongPasswordEndsInTheInvalidUserError()
        {
            var server = new Server { Protocol = ServerProtocol.WingWeb, Host = "127.0.0.1", Port = _server.Port, Username = "test", Password = "wrong" };
            // A wrong password makes sign-in throw an Exception whose message is the localized
            // invalid-user text.
            var error = await Assert.ThrowsAsync<Exception>(() => SignIn(server));
            Assert.Equal(FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.INVALID_USER_PASS], error.Message);
        }

        /// <summary>
        /// A broken upload resumes in its session; once the server has dropped the session, the
        /// finish fails with lookup_failed/not_found and the next try starts anew.
        /// </summary>
        [Fact]
        public async Task DropBoxUploadWhoseSessionExpiredStartsAgain()
        {
            var client = await SignIn(new Server { Protocol = ServerProtocol.DropBox, RefreshToken = "stored" });
            var big = LocalFile("big.bin", 5 * 1048576 + 1000);
            // The copy stops with an IOException after the first 5 MiB; those bytes stay in the
            // service's upload session.
            await Assert.ThrowsAsync<IOException>(() => WebServers.Copy(_local, client, big, "/big.bin", 0, 5 * 1048576));
            // The upload info reports the session's offset, 5 MiB, as the point to resume from.
            var resume = (await client.GetUploadFileInfo("/big.bin")).Size;
            Assert.Equal(5 * 1048576, resume);

            // This drops the upload session as well as the sign-in; the listing that follows makes
            // the client sign in again.
            _server.Expire(true);
            await client.ListDir("/");
            await Assert.ThrowsAsync<WebException>(() => WebServers.Copy(_local, client, big, "/big.bin", resume));
            var info = await client.GetUploadFileInfo("/big.bin");
            // A size of -1 means no upload is waiting to resume, so the next copy starts from byte
            // 0.
            Assert.Equal(-1, info.Size);
            await WebServers.Copy(_local, client, big, "/big.bin");
            AssertSameFile(big, _server.OnDisk("/big.bin"));
        }
    }
}
