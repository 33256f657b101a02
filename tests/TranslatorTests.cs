using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

// Each test serves a temporary TEXT folder through Translator's own route handler, on a
// loopback HttpListener of its own, and talks to it over HTTP.
public class TranslatorTests : IDisposable
{
    const string Token = "0123456789abcdef0123456789abcdef";
    readonly string root = Path.Combine(Path.GetTempPath(), "tr-" + Guid.NewGuid().ToString("N"));
    readonly HttpListener listener = new HttpListener();
    readonly string url;

    public TranslatorTests()
    {
        // EXAMPLE/menu.bin, EXAMPLE/sub/titulo.bin, and files the list and the copy skip.
        Directory.CreateDirectory(Path.Combine(root, "EXAMPLE", "sub"));
        File.WriteAllText(Path.Combine(root, "EXAMPLE", "menu.bin"), "ola");
        File.WriteAllText(Path.Combine(root, "EXAMPLE", "sub", "titulo.bin"), "Título");
        foreach (string skip in new[] { "leia.html", "notas.txt", "menu.bin.bak", "fonte.png" })
            File.WriteAllText(Path.Combine(root, "EXAMPLE", skip), "x");

        Type t = typeof(Translator);
        BindingFlags f = BindingFlags.NonPublic | BindingFlags.Static;
        // These fields are static, so each test's constructor sets them again before its own
        // listener starts.
        t.GetField("textRoot", f).SetValue(null, root);
        t.GetField("token", f).SetValue(null, Token);
        MethodInfo handle = t.GetMethod("Handle", f);

        // HttpListener prefixes need a concrete port, so a free one is taken from the OS by
        // binding port 0, read back, and released for the listener.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
        port.Stop();
        listener.Prefixes.Add(url);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                // Dispose closes the listener, which makes GetContext throw; returning then ends
                // this thread.
                try { ctx = listener.GetContext(); } catch { return; }
                // Handle is private, hence the reflection call. Any exception it throws still
                // answers 500, so the client gets a reply and does not hang.
                try { handle.Invoke(null, new object[] { ctx }); }
                catch { ctx.Response.StatusCode = 500; ctx.Response.Close(); }
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        listener.Close();
        Directory.Delete(root, true);
    }

    // Status code and body text of one request; a body makes it a POST.
    string Call(string path, out int code, string body = null, string token = Token)
    {
        var req = (HttpWebRequest)WebRequest.Create(url + path);
        if (token != null) req.Headers["X-Token"] = token;
        if (body != null)
        {
            req.Method = "POST";
            byte[] b = Encoding.UTF8.GetBytes(body);
            using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
        }
        HttpWebResponse res;
        try { res = (HttpWebResponse)req.GetResponse(); }
        catch (WebException e) when (e.Response != null) { res = (HttpWebResponse)e.Response; }
        using (res)
        using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
        {
            code = (int)res.StatusCode;
            return r.ReadToEnd();
        }
    }

    string Ok(string path, string body = null)
    {
        int code;
        string text = Call(path, out code, body);
        Assert.True(code == 200, path + " -> " + code + " " + text);
        return text;
    }

    [Fact]
    public void Page_HasTheTokenInPlace_AndNeedsItInTheQuery()
    {
        string html = Ok("?t=" + Token);
        Assert.Contains("\"" + Token + "\"", html);
        Assert.DoesNotContain("__TOKEN__", html);
        Assert.Contains("X-Token", html);
        int code;
        Call("?t=outro", out code);
        Assert.Equal(403, code);
    }

    [Fact]
    public void EveryOtherRoute_WithoutTheToken_Is403()
    {
        int code;
        foreach (string r in new[] { "api/ping", "api/langs", "api/files?lang=EXAMPLE", "api/file?lang=EXAMPLE&path=menu.bin", "api/newlang?name=PT", "api/openfolder", "outra" })
        {
            Call(r, out code, null, null);
            Assert.True(code == 403, r + " -> " + code);
            Call(r, out code, null, "errado");
            Assert.True(code == 403, r + " -> " + code);
        }
        // A refused save must leave the file unchanged, and the refused newlang must not have
        // created PT.
        Call("api/save?lang=EXAMPLE&path=menu.bin", out code, "novo", null);
        Assert.Equal(403, code);
        Assert.Equal("ola", File.ReadAllText(Path.Combine(root, "EXAMPLE", "menu.bin")));
        Assert.False(Directory.Exists(Path.Combine(root, "PT")));
        // Unknown routes stay 403 even with the right token.
        Call("outra", out code);
        Assert.Equal(403, code);
    }

    [Fact]
    public void NewLang_CopiesTheTemplate_AndRefusesBadNameMissingTemplateOrExistingFolder()
    {
        Assert.Equal("EXAMPLE\n", Ok("api/langs"));
        Assert.Equal("criado", Ok("api/newlang?name=PT"));
        Assert.Equal("Título", File.ReadAllText(Path.Combine(root, "PT", "sub", "titulo.bin")));
        Assert.False(File.Exists(Path.Combine(root, "PT", "leia.html")));
        Assert.Equal(new[] { "EXAMPLE", "PT" }, Sorted(Ok("api/langs")));

        int code;
        Assert.Equal("ja existe", Call("api/newlang?name=PT&from=EXAMPLE", out code));
        Assert.Equal(409, code);
        foreach (string bad in new[] { "", "..", ".git", "a/b" })
        {
            Assert.Equal("nome invalido", Call("api/newlang?name=" + Uri.EscapeDataString(bad), out code));
            Assert.Equal(400, code);
        }
        // A bad template name is rejected as a name (400) before any lookup (404).
        Call("api/newlang?name=ES&from=..", out code);
        Assert.Equal(400, code);
        Assert.Equal("pasta modelo nao existe", Call("api/newlang?name=ES&from=NADA", out code));
        Assert.Equal(404, code);
        Assert.False(Directory.Exists(Path.Combine(root, "ES")));
    }

    [Fact]
    public void Files_ListsTheLanguageFiles_WithForwardSlashes()
    {
        Assert.Equal(new[] { "menu.bin", "sub/titulo.bin" }, Sorted(Ok("api/files?lang=EXAMPLE")));
        int code;
        Assert.Equal("idioma invalido", Call("api/files?lang=..", out code));
        Assert.Equal(400, code);
    }

    [Fact]
    public void FileAndSave_ReadAndWriteTheBytes_KeepingTheFirstVersionInBak()
    {
        string file = Path.Combine(root, "EXAMPLE", "sub", "titulo.bin");
        Assert.Equal("Título", Ok("api/file?lang=EXAMPLE&path=sub/titulo.bin"));
        Assert.Equal("salvo", Ok("api/save?lang=EXAMPLE&path=sub/titulo.bin", "Title"));
        Assert.Equal("salvo", Ok("api/save?lang=EXAMPLE&path=sub/titulo.bin", "Titre"));
        Assert.Equal("Titre", Ok("api/file?lang=EXAMPLE&path=sub/titulo.bin"));
        // After two saves, the .bak still holds the text from before the first save.
        Assert.Equal("Título", File.ReadAllText(file + ".bak"));

        // Save writes only files that exist.
        int code;
        Call("api/save?lang=EXAMPLE&path=novo.bin", out code, "x");
        Assert.Equal(404, code);
        Assert.False(File.Exists(Path.Combine(root, "EXAMPLE", "novo.bin")));
    }

    [Fact]
    public void PathsOutsideTheLanguage_AreRefused()
    {
        Directory.CreateDirectory(Path.Combine(root, "EXAMPLE2"));
        string sibling = Path.Combine(root, "EXAMPLE2", "a.bin");
        File.WriteAllText(sibling, "irmao");
        File.WriteAllText(Path.Combine(root, "fora.bin"), "fora");
        int code;
        // EXAMPLE2 shares the EXAMPLE prefix, so a path check that only compares string prefixes
        // would let this sibling through.
        foreach (string rel in new[] { "../fora.bin", "../EXAMPLE2/a.bin", "sub/../../fora.bin", "", ".", "/etc/passwd" })
        {
            string q = "?lang=EXAMPLE&path=" + Uri.EscapeDataString(rel);
            Assert.Equal("nao achei", Call("api/file" + q, out code));
            Assert.True(code == 404, rel + " -> " + code);
            Call("api/save" + q, out code, "mudou");
            Assert.True(code == 404, rel + " -> " + code);
        }
        Assert.Equal("irmao", File.ReadAllText(sibling));
        Assert.Equal("fora", File.ReadAllText(Path.Combine(root, "fora.bin")));
        // On this route, a bad language gives 404, where api/files gives 400.
        Call("api/file?lang=..&path=fora.bin", out code);
        Assert.Equal(404, code);
    }

    // Translator.exe itself, started as the README starts it (the browser stand-in prints its address):
    // a client that leaves in the middle of a long reply does not end the server.
    [Fact]
    public void Server_OutlivesAClientThatLeavesMidReply()
    {
        // 64 << 20 is 67,108,864 bytes. The reply is still being written when the client below
        // leaves after reading 1000 bytes.
        File.WriteAllBytes(Path.Combine(root, "EXAMPLE", "grande.bin"), new byte[64 << 20]);
        string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
        var si = new System.Diagnostics.ProcessStartInfo("mono", "Translator.exe \"" + root + "\"")
            { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true };
        si.EnvironmentVariables["ProgramFiles"] = stubs;
        // Mono then ignores differences in path case and backslashes.
        si.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (var p = System.Diagnostics.Process.Start(si))
        {
            try
            {
                string line = p.StandardOutput.ReadLine();
                // The token is everything after "?t=", whose length is 3. The site is everything
                // before '?' and ends in '/', so routes can be appended to it.
                string page = line.Substring(line.IndexOf("http")), token = page.Substring(page.IndexOf("?t=") + 3);
                string site = page.Substring(0, page.IndexOf('?'));
                var uri = new Uri(site);
                using (var c = new TcpClient(uri.Host, uri.Port))
                {
                    byte[] get = Encoding.ASCII.GetBytes("GET /api/file?lang=EXAMPLE&path=grande.bin HTTP/1.1\r\nHost: " + uri.Authority + "\r\nX-Token: " + token + "\r\n\r\n");
                    c.GetStream().Write(get, 0, get.Length);
                    // Reading one chunk shows that the reply has started. Leaving the using block
                    // then drops the connection mid-body.
                    c.GetStream().Read(new byte[1000], 0, 1000);
                }
                // This gives the server time to hit the failed write before it is probed.
                Thread.Sleep(2000);
                var req = (HttpWebRequest)WebRequest.Create(site + "api/langs");
                req.Headers["X-Token"] = token;
                // If the server hangs, the test fails after 10 seconds instead of blocking.
                req.Timeout = 10000;
                using (var res = req.GetResponse())
                using (var r = new StreamReader(res.GetResponseStream()))
                    Assert.Equal("EXAMPLE\n", r.ReadToEnd());
                Assert.False(p.HasExited);
            }
            finally { if (!p.HasExited) p.Kill(); }
        }
    }

    static string[] Sorted(string lines)
    {
        // RemoveEmptyEntries drops the empty piece after the trailing newline. Ordinal sorting
        // keeps the order independent of culture.
        string[] a = lines.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        Array.Sort(a, StringComparer.Ordinal);
        return a;
    }
}
