/*
 * Tests two patcher behaviours: Funct's MD5 file check, and that Config.StartGenWebSiteAsync keeps
 * no mirror when all HttpClient traffic passes through a local listener answering with empty 200
 * responses.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Configure;
using Functions;
using Xunit;

namespace GarsaVo.Tests
{
    public class PatcherTests
    {
        [Fact]
        public void FileCheckComparesMd5InEitherCase()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "abc");
            var funct = new Funct();

            // Lowercase hex digest of the three bytes written above; the uppercase match below
            // shows the comparison ignores case.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Funct.GetMD5HashFromFile(file));
            Assert.True(funct.Md5FileCompare(file, "900150983CD24FB0D6963F7D28E17F72"));
            Assert.False(funct.Md5FileCompare(file, "d41d8cd98f00b204e9800998ecf8427e"));

            // Once the file is gone, the hash helper returns an empty string instead of throwing.
            File.Delete(file);
            Assert.Equal("", Funct.GetMD5HashFromFile(file));
        }

        [Fact]
        public async Task NoAnsweringMirrorLeavesServerOffline()
        {
            string before = Config.currentWeb;
            // An interceptor on the way answers every plain request; only an encrypted mirror may be taken.
            var interceptor = new TcpListener(IPAddress.Loopback, 0);
            interceptor.Start();
            // Answers one read per connection, then closes it; the loop ends when Stop makes the
            // accept fail.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var client = await interceptor.AcceptTcpClientAsync();
                    var stream = client.GetStream();
                    await stream.ReadAsync(new byte[4096]);
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                }
            });
            // Sends default HttpClient requests to the listener.
            HttpClient.DefaultProxy = new WebProxy("http://localhost:" + ((IPEndPoint)interceptor.LocalEndpoint).Port);

            await Config.StartGenWebSiteAsync();
            interceptor.Stop();

            Assert.Equal("Patch Server: Offline", Config.ActiveServerName);
            Assert.Equal("#e03131", Config.ActiveServerColor);
            // The address saved before the call must be left unchanged.
            Assert.Equal(before, Config.currentWeb);
        }
    }
}
