/*
 * Serves a local browser-based editor for the files under a TEXT folder. Main picks the root
 * folder, starts an HttpListener on a random loopback port, opens a browser window at a URL
 * carrying a random token, then handles requests one at a time. The page at "/" is an embedded
 * resource with the token written into it, and every /api/ route demands the same token in an
 * X-Token header. File routes resolve a language name and a relative path through SafePath, and
 * saving keeps a .bak copy made on the first save. A background thread ends the process once the
 * page stops pinging.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

/*
  Tradutor da pasta TEXT.
  Sobe um servidor em 127.0.0.1 e abre o navegador. Token aleatorio.
*/
internal static class Translator {
    /// <summary>
    /// Root holding one subfolder per language; set once in Main before listening starts, then read
    /// by every route.
    /// </summary>
    static string textRoot;
    /// <summary>
    /// 32 hex characters from a Guid in "N" format; both the page URL and each API request must
    /// carry it.
    /// </summary>
    static string token;

    [STAThread]
    static int Main(string[] args) {
        string exeDir = AppDomain.CurrentDomain.BaseDirectory;
        textRoot = Path.Combine(exeDir, "TEXT");
        // An argument replaces the default only when it names an existing directory; anything else
        // is ignored.
        if (args.Length > 0 && Directory.Exists(args[0])) textRoot = Path.GetFullPath(args[0]);
        if (!Directory.Exists(textRoot)) {
            // A failed creation is swallowed; /api/langs and /api/files check for existence before
            // listing.
            try { Directory.CreateDirectory(textRoot); } catch { }
        }

        token = Guid.NewGuid().ToString("N");
        Random rnd = new Random();
        HttpListener listener = null;
        int port = 0;
        // Up to 40 random ports from 20000 to 59999 (the upper bound of Next is exclusive). Start
        // throws when a port is taken, which moves on to the next try; if all 40 fail, Main exits
        // with code 1.
        for (int tentativa = 0; tentativa < 40 && listener == null; tentativa++) {
            port = rnd.Next(20000, 60000);
            HttpListener l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            try { l.Start(); listener = l; } catch { }
        }
        if (listener == null) return 1;

        string url = "http://127.0.0.1:" + port + "/?t=" + token;
        OpenWindow(url);
        // Starting the count here gives the browser its first window to load the page before the
        // watchdog fires.
        lastPing = Environment.TickCount;

        // Sem "Sair": se a pagina parar de pingar, o exe fecha sozinho.
        new Thread(delegate() {
            while (true) {
                Thread.Sleep(2000);
                // After the first ping, 25 s of silence ends the process; before any ping, 120 s
                // are allowed. Example: last ping at tick 100000, check at 126000, so 26000 >
                // 25000 and the process exits. Checks run every 2 s, so exit can lag by up to 2 s.
                if (pinged && Environment.TickCount - lastPing > 25000) Environment.Exit(0);
                if (!pinged && Environment.TickCount - lastPing > 120000) Environment.Exit(0);
            }
        }) { IsBackground = true }.Start();

        // GetContext blocks until a request arrives; if the listener fails, the loop breaks and
        // Main returns 0.
        while (true) {
            HttpListenerContext ctx;
            try { ctx = listener.GetContext(); }
            catch { break; }
            // Requests are handled one at a time on this thread. An exception turns into a 500
            // with its message, unless the reply had already started (the client left while it was
            // being written): then the 500 fails too and is dropped, and the server goes on.
            try { Handle(ctx); }
            catch (Exception ex) {
                try { Reply(ctx, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); } catch { }
            }
        }
        return 0;
    }

    static void OpenWindow(string url) {
        // Tenta Edge em modo app (janela sem barra de endereço), depois Chrome, depois padrão.
        string[] candidatos = {
            Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%\Microsoft\Edge\Application\msedge.exe"),
            Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Microsoft\Edge\Application\msedge.exe"),
            Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Google\Chrome\Application\chrome.exe"),
            Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%\Google\Chrome\Application\chrome.exe")
        };
        // Tried in array order; the first path that exists and starts wins, and a failing Start
        // falls through to the next.
        foreach (string c in candidatos) {
            if (File.Exists(c)) {
                try {
                    // --user-data-dir isola o perfil do navegador: sem isso, se o Edge/Chrome
                    // já estivesse aberto, o --app redireciona pra janela existente e este
                    // processo encerra logo depois, derrubando o servidor.
                    string perfil = Path.Combine(Path.GetTempPath(), "nier-tradutor-perfil");
                    Process.Start(c, "--app=" + url + " --user-data-dir=\"" + perfil + "\" --window-size=1200,850");
                    return;
                } catch { continue; }
            }
        }
        // Fallback through the shell's default handler, which opens an ordinary browser tab rather
        // than an app window.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Closing the output stream ends the response, so this must be the last thing written for a
    /// context and be called at most once per request.
    /// </summary>
    static void Reply(HttpListenerContext ctx, int code, string type, byte[] body) {
        ctx.Response.StatusCode = code;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body, 0, body.Length);
        ctx.Response.OutputStream.Close();
    }

    static string Query(HttpListenerContext ctx, string key) {
        // Null when the key is absent; callers pass it to ValidName or replace it with "".
        return ctx.Request.QueryString[key];
    }

    // Caminho relativo fica sempre dentro de textRoot.
    static bool ValidName(string s) {
        // On Windows the invalid file-name characters include both slashes, so a name can never
        // reach a subfolder or a parent; any leading dot is rejected as well.
        if (string.IsNullOrEmpty(s)) return false;
        if (s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
        return s != "." && s != ".." && !s.StartsWith(".");
    }

    /// <summary>
    /// GetFullPath collapses ".." segments before the prefix test, and the trailing separator
    /// requires the result to lie strictly inside the language folder. Example: lang "PT" with rel
    /// "../EN/a.dat" resolves to textRoot\EN\a.dat, fails the test, and returns null; an empty rel
    /// resolves to the folder itself and also returns null.
    /// </summary>
    static string SafePath(string lang, string rel) {
        if (!ValidName(lang)) return null;
        string baseDir = Path.GetFullPath(Path.Combine(textRoot, lang));
        string full = Path.GetFullPath(Path.Combine(baseDir, rel.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
        return full;
    }

    static void Handle(HttpListenerContext ctx) {
        string rota = ctx.Request.Url.AbsolutePath;

        if (rota == "/") {
            // The root page checks the token in the query string because the browser opens it as a
            // plain URL.
            if (Query(ctx, "t") != token) { Reply(ctx, 403, "text/plain", Encoding.UTF8.GetBytes("negado")); return; }
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream("translator.html")) {
                using (MemoryStream ms = new MemoryStream()) {
                    s.CopyTo(ms);
                    // The page reads the token from its own HTML and sends it back in the X-Token
                    // header.
                    string html = Encoding.UTF8.GetString(ms.ToArray()).Replace("__TOKEN__", token);
                    Reply(ctx, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));
                }
            }
            return;
        }

        if (!rota.StartsWith("/api/") || ctx.Request.Headers["X-Token"] != token) {
            Reply(ctx, 403, "text/plain", Encoding.UTF8.GetBytes("negado")); return;
        }

        switch (rota) {
            case "/api/ping":
                // The first ping switches the watchdog from the 120 s limit to the 25 s one.
                pinged = true;
                lastPing = Environment.TickCount;
                Reply(ctx, 200, "text/plain", Encoding.UTF8.GetBytes("ok"));
                break;

            case "/api/langs": {
                StringBuilder sb = new StringBuilder();
                if (Directory.Exists(textRoot)) {
                    foreach (string d in Directory.GetDirectories(textRoot)) {
                        sb.Append(Path.GetFileName(d)).Append('\n');
                    }
                }
                Reply(ctx, 200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(sb.ToString()));
                break;
            }

            case "/api/files": {
                // "x" is a dummy file name, so SafePath can validate the language;
                // GetDirectoryName then strips it back off. Example: "PT" gives textRoot\PT\x,
                // then textRoot\PT.
                string baseDir = SafePath(Query(ctx, "lang"), "x");
                if (baseDir == null) { Reply(ctx, 400, "text/plain", Encoding.UTF8.GetBytes("idioma invalido")); return; }
                baseDir = Path.GetDirectoryName(baseDir);
                StringBuilder sb = new StringBuilder();
                if (Directory.Exists(baseDir)) {
                    foreach (string f in Directory.GetFiles(baseDir, "*", SearchOption.AllDirectories)) {
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        // Pages, notes, backups and images are left out of the editable list.
                        if (ext == ".html" || ext == ".txt" || ext == ".bak" || ext == ".png") continue;
                        // Cutting baseDir.Length + 1 characters removes the folder and its
                        // separator. Forward slashes go to the page, and SafePath turns them back
                        // into the system separator.
                        sb.Append(f.Substring(baseDir.Length + 1).Replace('\\', '/')).Append('\n');
                    }
                }
                Reply(ctx, 200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(sb.ToString()));
                break;
            }

            case "/api/file": {
                string full = SafePath(Query(ctx, "lang"), Query(ctx, "path") ?? "");
                // A rejected path and a missing file both give 404; nothing new is created through
                // this route.
                if (full == null || !File.Exists(full)) { Reply(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("nao achei")); return; }
                Reply(ctx, 200, "application/octet-stream", File.ReadAllBytes(full));
                break;
            }

            case "/api/save": {
                string full = SafePath(Query(ctx, "lang"), Query(ctx, "path") ?? "");
                if (full == null || !File.Exists(full)) { Reply(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("nao achei")); return; }
                byte[] data;
                // The whole body is buffered before anything on disk is touched.
                using (MemoryStream ms = new MemoryStream()) { ctx.Request.InputStream.CopyTo(ms); data = ms.ToArray(); }
                string bak = full + ".bak";
                // The backup is made only when none exists, so it keeps the content from before
                // the first save; later saves leave it alone.
                if (!File.Exists(bak)) File.Copy(full, bak);
                File.WriteAllBytes(full, data);
                Reply(ctx, 200, "text/plain", Encoding.UTF8.GetBytes("salvo"));
                break;
            }

            case "/api/newlang": {
                string nome = Query(ctx, "name");
                // Without "from", the new language is copied from a folder named EXAMPLE.
                string from = Query(ctx, "from") ?? "EXAMPLE";
                if (!ValidName(nome) || !ValidName(from)) { Reply(ctx, 400, "text/plain", Encoding.UTF8.GetBytes("nome invalido")); return; }
                string src = Path.Combine(textRoot, from);
                string dst = Path.Combine(textRoot, nome);
                if (!Directory.Exists(src)) { Reply(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("pasta modelo nao existe")); return; }
                // An existing target is refused with 409, so CopyDir always writes into a new
                // folder.
                if (Directory.Exists(dst)) { Reply(ctx, 409, "text/plain", Encoding.UTF8.GetBytes("ja existe")); return; }
                CopyDir(src, dst);
                Reply(ctx, 200, "text/plain", Encoding.UTF8.GetBytes("criado"));
                break;
            }

            case "/api/openfolder":
                Process.Start("explorer.exe", "\"" + textRoot + "\"");
                Reply(ctx, 200, "text/plain", Encoding.UTF8.GetBytes("ok"));
                break;

            default:
                Reply(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("?"));
                break;
        }
    }

    /// <summary>
    /// Recursive copy that skips .html files at every level. File.Copy is called without overwrite,
    /// which works because the target tree is freshly created; any exception reaches Main and
    /// becomes a 500.
    /// </summary>
    static void CopyDir(string src, string dst) {
        Directory.CreateDirectory(dst);
        foreach (string f in Directory.GetFiles(src)) {
            string ext = Path.GetExtension(f).ToLowerInvariant();
            if (ext == ".html") continue;
            File.Copy(f, Path.Combine(dst, Path.GetFileName(f)));
        }
        foreach (string d in Directory.GetDirectories(src)) {
            CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
        }
    }

    /// <summary>
    /// Written by the request thread in /api/ping and read by the watchdog thread.
    /// </summary>
    static long lastPing = 0;
    static bool pinged = false;
}
