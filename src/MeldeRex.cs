/*
 * Provides the online plugin catalog for a Revit add-in. It fetches catalog JSON, compares dotted
 * version strings, downloads files and finds the first public IExternalCommand class in a DLL.
 * OnlineInstaller chains these steps: DownloadToTemp, then ScanCommandClass, then a SHA-256 match
 * against DLLs already in the plugin pool, then a copy into a fresh GUID directory if no match is
 * found. It then edits the shared PluginConfigData (Plugins, Tabs, TempPlugins, PendingCleanup)
 * and saves it. CheckManagerUpdateOnStartup fills the static Cached field, which other code reads
 * later. OnlinePluginRow holds one row of the local-versus-online comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using System.Threading;
using System.Linq;

namespace MeldeRex
{
    /// <summary>
    /// 在线插件目录：拉取 catalog.json（失败返回 null），并提供版本比较、下载与插件类扫描。
    /// </summary>
    public static class OnlineCatalog
    {
        /// <summary>
        /// Fetch only ever requests this address, and the JSON returned must deserialize into
        /// CatalogData; its Manager entry drives the startup self-update check.
        /// </summary>
        public const string CatalogUrl =
            "https://plugins.example/plugins/catalog.json";

        /// <summary>启动时预取到的在线目录缓存（成功才有值），供"管理启用插件"即时下载更新。</summary>
        public static CatalogData Cached;

        /// <summary>
        /// Returns null on any failure (offline, timeout, HTTP error, bad JSON), so every caller
        /// must null-check. The same timeout covers both waiting for the response and each stream
        /// read.
        /// </summary>
        public static CatalogData Fetch(int timeoutMs = 5000)
        {
            try
            {
                // The |= adds TLS 1.2 to the process-wide protocol set without removing protocols
                // that are already enabled.
                System.Net.ServicePointManager.SecurityProtocol |=
                    System.Net.SecurityProtocolType.Tls12;
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(CatalogUrl);
                req.Method = "GET";
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                using (var resp = req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    // Reads the whole body as UTF-8 before parsing, so a truncated body fails
                    // inside the try and yields null rather than a partial object.
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<CatalogData>(sr.ReadToEnd());
                }
            }
            catch { return null; } // 离线 / 超时 / 解析失败 → 返回 null
        }

        /// <summary>简易 x.y.z 比较：小于 0 表示 a 更旧。</summary>
        public static int CompareVersions(string a, string b)
        {
            // Missing segments count as 0, so "1.2" equals "1.2.0". Segments compare as numbers,
            // so "1.10" vs "1.9" gives 10 > 9, a positive result.
            var pa = ParseSegments(a);
            var pb = ParseSegments(b);
            int n = Math.Max(pa.Count, pb.Count);
            for (int i = 0; i < n; i++)
            {
                int va = i < pa.Count ? pa[i] : 0;
                int vb = i < pb.Count ? pb[i] : 0;
                // The first differing segment decides the result. The sign comes from
                // int.CompareTo, so callers should test only the sign (<0, 0, >0), not the exact
                // value.
                if (va != vb) return va.CompareTo(vb);
            }
            return 0;
        }

        /// <summary>
        /// Null or blank input gives an empty list, which CompareVersions treats as all zeros, i.e.
        /// "0".
        /// </summary>
        private static List<int> ParseSegments(string v)
        {
            var list = new List<int>();
            if (string.IsNullOrWhiteSpace(v)) return list;
            foreach (var s in v.Trim().Split('.'))
            {
                int n;
                // The TryParse result is ignored; a failed parse leaves n at 0, so "1.a.3" becomes
                // [1, 0, 3] and a text suffix is treated as zero.
                int.TryParse(s.Trim(), out n);
                list.Add(n);
            }
            return list;
        }

        /// <summary>判断版本号字符串是否为纯数字格式（如 1.2.3）。</summary>
        public static bool IsComparable(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return false;
            // Each dot-separated segment must be non-empty and all digits: "1.2.3" is true, "1..2"
            // is false (empty segment) and "1.2-beta" is false.
            return v.Trim().Split('.').All(s => s.Trim().All(char.IsDigit) && s.Trim().Length > 0);
        }

        /// <summary>下载文件到本地；失败返回错误信息。</summary>
        public static bool DownloadFile(string url, string destPath, out string error)
        {
            error = null;
            // Writes to a side file first, so destPath only ever receives a fully copied download.
            string temp = destPath + ".downloading";
            try
            {
                System.Net.ServicePointManager.SecurityProtocol |=
                    System.Net.SecurityProtocolType.Tls12;
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                req.Method = "GET";
                // Timeout bounds the wait for the response (30 s); ReadWriteTimeout bounds each
                // stream read during the copy (120 s).
                req.Timeout = 30000;
                req.ReadWriteTimeout = 120000;
                using (var resp = req.GetResponse())
                using (var src = resp.GetResponseStream())
                using (var fs = File.Create(temp))
                {
                    src.CopyTo(fs);
                }
                // File.Move fails if the target exists, so any old file at destPath is deleted
                // just before the rename.
                if (File.Exists(destPath)) File.Delete(destPath);
                File.Move(temp, destPath);
                return true;
            }
            catch (Exception ex)
            {
                // Callers get the exception message as the error text; the partial side file is
                // then removed on a best-effort basis.
                error = ex.Message;
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                return false;
            }
        }

        /// <summary>校验下载结果：PE 头（MZ）。防止下到 HTML 错误页。</summary>
        public static bool HasPeHeader(string path)
        {
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    // A DOS/PE image starts with a 64-byte header, so a shorter file is rejected
                    // before the two signature bytes are read.
                    if (fs.Length < 64) return false;
                    // Only the first two bytes are checked. An HTML error page or a zero-filled
                    // file fails the check, but any file beginning with "MZ" passes.
                    return fs.ReadByte() == 0x4D && fs.ReadByte() == 0x5A; // "MZ"
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// 加载 DLL 并自动发现 IExternalCommand 插件类（按全名排序取第一个，无需开发者手工写类名）。
        /// 返回类名；找不到或加载失败返回 null。
        /// </summary>
        public static string ScanCommandClass(string dllPath)
        {
            try
            {
                var cmdType = typeof(IExternalCommand);
                // Loads from a byte array rather than from the path, so the load does not hold the
                // file on disk open; the installers rely on this when they delete the temp file in
                // finally.
                var asm = System.Reflection.Assembly.Load(File.ReadAllBytes(dllPath));
                // Only public, concrete classes that implement IExternalCommand are considered.
                // Sorting by full name makes the choice repeatable when a DLL exports several
                // commands.
                return asm.GetExportedTypes()
                    .Where(t => t.IsClass && !t.IsAbstract && cmdType.IsAssignableFrom(t))
                    .Select(t => t.FullName)
                    .OrderBy(n => n)
                    .FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>
        /// 启动时静默拉取自更新清单；发现更高版本时提示用户是否下载到桌面。
        /// 仅在线时生效，失败静默忽略，不影响加载。
        /// </summary>
        public static void CheckManagerUpdateOnStartup()
        {
            try
            {
                // Uses an 8-second timeout instead of the default 5 seconds.
                var cat = Fetch(8000);
                // Cached is overwritten even when Fetch returned null, so after a failed fetch it
                // is null rather than holding older data.
                Cached = cat; // 缓存供"管理启用插件"列即时下载更新
                var m = cat?.Manager;
                if (m == null || string.IsNullOrEmpty(m.Version) || string.IsNullOrEmpty(m.Url))
                    return;
                string current = AppInfo.Version; // 管理器当前版本
                // Prompts only when the online version is strictly newer: equal or older versions,
                // and unparseable ones that come out equal, return here.
                if (OnlineCatalog.CompareVersions(m.Version, current) <= 0)
                    return;

                // The dialog is queued on the WPF dispatcher rather than shown here. If there is
                // no current Application or dispatcher, the null-conditional calls skip the prompt
                // silently.
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        var td = new Autodesk.Revit.UI.TaskDialog("MeldeRex 检查更新")
                        {
                            MainInstruction = "发现管理器新版本 v" + m.Version + "（当前 v" + current + "）",
                            MainContent = (string.IsNullOrWhiteSpace(m.Notes) ? "" : m.Notes + "\n\n") +
                                "是否下载新版安装包到桌面？\n下载完成后请关闭 Revit，运行安装包完成更新。",
                            CommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons.Yes
                                          | Autodesk.Revit.UI.TaskDialogCommonButtons.No,
                        };
                        if (td.Show() == Autodesk.Revit.UI.TaskDialogResult.Yes)
                        {
                            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                            // The file name embeds the online version, so downloads of different
                            // versions land side by side on the desktop instead of replacing each
                            // other.
                            string localPath = System.IO.Path.Combine(desktop, "MeldeRex插件管理器_v" + m.Version + ".exe");
                            string err;
                            // Downloads synchronously inside the dispatcher callback, so the UI
                            // thread is busy until the file is written or the request times out.
                            if (DownloadFile(m.Url, localPath, out err))
                                Autodesk.Revit.UI.TaskDialog.Show("下载完成",
                                    "已下载到桌面：\n" + localPath + "\n\n关闭 Revit 后运行它完成安装。");
                            else
                                Autodesk.Revit.UI.TaskDialog.Show("下载失败", err);
                        }
                    }
                    catch { /* 提示异常不影响主流程 */ }
                }));
            }
            catch { /* 静默 */ }
        }
    }

    /// <summary>用在线安装包安装或更新插件：重建映射 + 加入 TempPlugins（热重加载）。</summary>
    public static class OnlineInstaller
    {
        /// <summary>新版 DLL 用新目录装入 + TempPlugins 加载（热重加载，无需重启 Revit）。返回 null 成功，否则错误信息。</summary>
        public static string UpdateExistingPlugin(PluginConfigData config, PluginInfo p, CatalogPlugin c)
        {
            // Returns null for success, or an error text for the UI to show. The temp file is
            // deleted in finally on every path after a successful download.
            string temp = DownloadToTemp(c);
            if (temp == null) return "下载失败或文件校验不通过。";
            try
            {
                string cls = OnlineCatalog.ScanCommandClass(temp);
                if (cls == null) return "新版 DLL 中未找到 IExternalCommand 插件类，已中止。";
                // Prefers the config's own entry with the same Id, so the edits land in the object
                // that gets saved; if no entry matches, the passed-in p is changed instead.
                var current = config.Plugins.FirstOrDefault(x => x != null && x.Id == p.Id) ?? p;

                // 相同文件不重复装：
                string hash = Sha256Hex(temp);
                // Passing current.DllPath as the skip path excludes the plugin's own DLL, so an
                // identical re-download still gets a new directory; only other pool files can be
                // reused.
                string identical = FindIdenticalPluginFile(PluginConfig.PluginsDir, hash, current.DllPath, temp);
                if (identical != null)
                {
                    // 复用的目录若在清理队列中 → 撤销它的清理
                    var identicalDir = Path.GetDirectoryName(identical);
                    if (config.PendingCleanup != null)
                    {
                        // Both the directory and the file path are removed from the queue, so a
                        // reused file's folder is not deleted by a later cleanup pass.
                        config.PendingCleanup.Remove(identicalDir);
                        config.PendingCleanup.Remove(identical);
                    }
                    string oldDllReuse = current.DllPath;
                    current.DllPath = identical;
                    current.OriginalDllPath = identical;
                    current.ClassName = cls;
                    current.Version = c.Version;
                    current.UpdatedAt = DateTime.Now.ToString("o");
                    if (config.TempPlugins == null) config.TempPlugins = new System.Collections.Generic.List<TempPluginEntry>();
                    // Reuse mirrors the new-directory branch below, except that the old directory
                    // is not queued for cleanup and no icon is assigned.
                    config.TempPlugins.RemoveAll(t => t != null && t.Dll == oldDllReuse);
                    string nameReuse = string.IsNullOrWhiteSpace(current.Alias) ? current.Name : current.Alias;
                    config.TempPlugins.Add(new TempPluginEntry { Dll = identical, Class = cls, Name = nameReuse });
                    // These three singular fields always echo the most recently added TempPlugins
                    // entry.
                    config.TempPluginDll = identical; config.TempPluginClass = cls; config.TempPluginName = nameReuse;
                    PluginConfig.Save(config);
                    LogDownload(current.Name, c.Version, identical, hash, "内容一致，复用既有文件");
                    return null;
                }

                // A fresh GUID directory gives every install a unique path, so the new DLL never
                // overwrites the file the old version was loaded from.
                string id = Guid.NewGuid().ToString();
                string dir = Path.Combine(PluginConfig.PluginsDir, id);
                Directory.CreateDirectory(dir);
                // The file name comes from DownloadToTemp, so the installed DLL is named
                // "<Name>_v<Version>.dll".
                string dest = Path.Combine(dir, Path.GetFileName(temp));
                File.Copy(temp, dest, true);

                string oldDll = current.DllPath;
                current.DllPath = dest;
                current.OriginalDllPath = dest;
                current.ClassName = cls;
                current.Version = c.Version;
                current.UpdatedAt = DateTime.Now.ToString("o"); // 写入更新时间
                
                // 插件没有图标时随机分配一个
                if (string.IsNullOrWhiteSpace(current.IconKey)) {
                    // Only plugins without an icon get one; an existing icon and its
                    // OriginalIconKey stay unchanged on update.
                    string newKey = PickRandomIcon(config);
                    current.IconKey = newKey;
                    current.OriginalIconKey = newKey;
                }

                // 按旧路径清掉 TempPlugins 条目，避免显示名错乱
                if (config.TempPlugins == null) config.TempPlugins = new System.Collections.Generic.List<TempPluginEntry>();
                // Entries are matched by exact DLL path, so an entry registered under a path
                // differing only in case would survive.
                config.TempPlugins.RemoveAll(t => t != null && t.Dll == oldDll);
                string name = string.IsNullOrWhiteSpace(current.Alias) ? current.Name : current.Alias;
                config.TempPlugins.Add(new TempPluginEntry { Dll = dest, Class = cls, Name = name });
                config.TempPluginDll = dest;
                config.TempPluginClass = cls;
                config.TempPluginName = name;
                // 旧版本目录延迟清理
                string oldDir = string.IsNullOrEmpty(oldDll) ? null : Path.GetDirectoryName(oldDll);
                // Queues the old folder only if it differs from the new one (ignoring case), still
                // exists and is not already queued, so the list holds no duplicates.
                if (!string.IsNullOrEmpty(oldDir) && !string.Equals(oldDir, dir, StringComparison.OrdinalIgnoreCase)
                    && Directory.Exists(oldDir) && !config.PendingCleanup.Contains(oldDir))
                    config.PendingCleanup.Add(oldDir);

                PluginConfig.Save(config);
                LogDownload(current.Name, c.Version, dest, hash, "新版装入新目录");
                return null;
            }
            catch (Exception ex) { return "安装新版本失败：" + ex.Message; }
            finally { try { File.Delete(temp); } catch { } }
        }

        /// <summary>文件 SHA-256（小写十六进制），用于下载去重。</summary>
        private static string Sha256Hex(string path)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                var bytes = sha.ComputeHash(fs);
                // BitConverter produces "AB-CD-…"; removing dashes and lower-casing gives a
                // 64-character hex string, which matches the form the hash comparison expects.
                return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// 查已装池里有没有 SHA-256 相同的 DLL，返回其路径（无则 null）。
        /// 只读不删。
        /// </summary>
        private static string FindIdenticalPluginFile(string pluginsDir, string hash, string skip, string download)
        {
            try
            {
                if (!Directory.Exists(pluginsDir)) return null;
                long downloadLen = new FileInfo(download).Length;
                foreach (var d in Directory.GetDirectories(pluginsDir))
                {
                    foreach (var f in Directory.GetFiles(d, "*.dll"))
                    {
                        if (string.Equals(f, skip, StringComparison.OrdinalIgnoreCase)) continue;
                        // 先和下载文件比大小，一样大再算哈希，不一样大直接跳过
                        var fi = new FileInfo(f);
                        // A size mismatch rules a file out without hashing, so only same-length
                        // candidates pay for a full SHA-256 read.
                        if (fi.Length != downloadLen) continue;
                        if (Sha256Hex(f) == hash) return f;
                    }
                }
            }
            catch { }
            // Any I/O error during the scan is swallowed and treated as "no match", which leads
            // the caller to a normal fresh install.
            return null;
        }

        /// <summary>静默审计日志，写 %AppData%\MeldeRex\下载记录.log。</summary>
        private static void LogDownload(string name, string version, string file, string hash, string action)
        {
            try
            {
                string dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeldeRex");
                Directory.CreateDirectory(dir);
                // Each record is one CRLF-terminated line containing a timestamp, name and
                // version, action, file name and the first 12 hex characters of the hash.
                File.AppendAllText(System.IO.Path.Combine(dir, "下载记录.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {name} v{version} | {action} | {System.IO.Path.GetFileName(file)} | sha256:{hash.Substring(0, 12)}\r\n");
            }
            catch { }
        }

        /// <summary>从图标池中随机选一个未被使用的图标。</summary>
        private static string PickRandomIcon(PluginConfigData config)
        {
            try
            {
                var used = new System.Collections.Generic.HashSet<string>(
                    config.Plugins.Where(x => !string.IsNullOrWhiteSpace(x.IconKey)).Select(x => x.IconKey));
                var pool = IconPool.AllSelectable.Where(k => !used.Contains(k)).ToList();
                if (pool.Count == 0) return IconPool.DefaultIconKey; // 池子用完时的兜底
                // A new Random on each call is enough here, because one pick is made per install.
                return pool[new System.Random().Next(pool.Count)];
            }
            catch { return IconPool.DefaultIconKey; } // 同上
        }

        /// <summary>静默安装：自动扫类名、归入 MeldeRex 页签、加入运行时清单。返回 null 成功。</summary>
        public static string InstallOnlinePlugin(PluginConfigData config, CatalogPlugin c)
        {
            string temp = DownloadToTemp(c);
            if (temp == null) return "下载失败或文件校验不通过。";
            try
            {
                string cls = OnlineCatalog.ScanCommandClass(temp);
                if (cls == null) return "该 DLL 中未找到 IExternalCommand 插件类，已中止。";

                // 池内已有相同文件则复用，不重复装
                string hash = Sha256Hex(temp);
                // A null skip path lets any pool file match, including one belonging to a plugin
                // that is already installed.
                string identical = FindIdenticalPluginFile(PluginConfig.PluginsDir, hash, null, temp);
                string dest;
                if (identical != null)
                {
                    dest = identical;
                    // 复用的目录若在清理队列中，撤销清理
                    var dir = Path.GetDirectoryName(dest);
                    if (config.PendingCleanup != null)
                    {
                        config.PendingCleanup.Remove(dir);
                        config.PendingCleanup.Remove(dest);
                    }
                    LogDownload(c.Name, c.Version, dest, hash, "内容一致，复用既有文件");
                }
                else
                {
                    string id = Guid.NewGuid().ToString();
                    string dir = Path.Combine(PluginConfig.PluginsDir, id);
                    Directory.CreateDirectory(dir);
                    dest = Path.Combine(dir, Path.GetFileName(temp));
                    File.Copy(temp, dest, true);
                    LogDownload(c.Name, c.Version, dest, hash, "新装");
                }

                // 随机选图标
                string icon = PickRandomIcon(config);
                // Alias starts equal to Name. The icon is stored in both IconKey and
                // OriginalIconKey, as in the update path.
                var info = new PluginInfo
                {
                    Name = c.Name,
                    Alias = c.Name,
                    DllPath = dest,
                    OriginalDllPath = dest,
                    ClassName = cls,
                    Version = c.Version,
                    Description = c.Notes ?? "",
                    IconKey = icon,
                    OriginalIconKey = icon,
                    Source = "online",
                    Enabled = true,
                };
                config.Plugins.Add(info);
                // Puts the plugin on the tab named MeldeRex, or on the first tab if none has that
                // name; an empty Tabs list throws here and becomes an error text.
                var tab = config.Tabs.FirstOrDefault(t => t.Name == "MeldeRex") ?? config.Tabs[0];
                tab.PluginIds.Add(info.Id);

                // 注册进 TempPlugins 热生效
                if (config.TempPlugins == null) config.TempPlugins = new List<TempPluginEntry>();
                // Unlike an update, nothing is removed first, so installing a plugin that shares a
                // reused DLL adds a second entry with the same Dll path.
                config.TempPlugins.Add(new TempPluginEntry { Dll = dest, Class = cls, Name = c.Name });
                config.TempPluginDll = dest;
                config.TempPluginClass = cls;
                config.TempPluginName = c.Name;

                PluginConfig.Save(config);
                return null;
            }
            catch (Exception ex) { return "安装失败：" + ex.Message; }
            finally { try { File.Delete(temp); } catch { } }
        }

        /// <summary>下载安装包到临时文件并校验 PE 头；返回临时路径，失败返回 null。</summary>
        private static string DownloadToTemp(CatalogPlugin c)
        {
            try
            {
                string tempDir = Path.Combine(Path.GetTempPath(), "MeldeRexDownload");
                Directory.CreateDirectory(tempDir);
                // The temp name is built from catalog Name and Version inside one shared folder,
                // so two downloads of the same name and version write to the same file.
                string temp = Path.Combine(tempDir, c.Name + "_v" + c.Version + ".dll");
                string err;
                if (!OnlineCatalog.DownloadFile(c.Dll, temp, out err)) return null;
                // A file that fails the MZ check is deleted straight away, so the caller gets null
                // and has nothing to clean up.
                if (!OnlineCatalog.HasPeHeader(temp)) { try { File.Delete(temp); } catch { } return null; }
                return temp;
            }
            catch { return null; }
        }
    }

    /// <summary>在线目录中的一项（用于"管理启用插件"页的状态比对）。</summary>
    internal class OnlinePluginRow
    {
        /// <summary>
        /// One row compares a catalog entry with the matching local plugin. IsUpdate and IsInstall
        /// tell the page which action the row offers, and Local and Online carry the objects that
        /// UpdateExistingPlugin and InstallOnlinePlugin need.
        /// </summary>
        public string Name { get; set; }
        public string LocalVersion { get; set; }     // 可能为空
        public string OnlineVersion { get; set; }    // 可能为空（版本不可比）
        public string StatusText { get; set; }       // 已最新/更新/安装/离线
        public string Notes { get; set; }
        public PluginInfo Local { get; set; }        // 匹配到的本地插件（用于更新）
        public CatalogPlugin Online { get; set; }
        public bool IsUpdate { get; set; }           // 有更高版本 → 可更新
        public bool IsInstall { get; set; }          // 未装 → 可安装
    }
}
