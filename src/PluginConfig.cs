/*
 * Keeps the plugin configuration in one JSON file under the user's roaming application data
 * folder. It also manages the files around that config: per-plugin working copies of DLLs, a
 * recycle folder, and a list of paths still waiting for cleanup. Files to be removed are first
 * moved into the recycle folder under a timestamped name. Anything that cannot be moved is
 * recorded in the config's PendingCleanup list through a Load, change, Save round trip, and
 * ProcessPendingCleanup retries it later. Load does not throw; an unreadable file yields a default
 * flagged LoadFailed, which Save refuses to write. A separate JSON list records removed built-in
 * plugin names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeldeRex
{
    /// <summary>
    /// 插件配置管理类
    /// 负责读取、保存插件配置
    /// 配置文件位置：%APPDATA%\MeldeRex\plugins.json
    /// </summary>
    public static class PluginConfig
    {
        // ========== 配置文件路径 ==========
        
        /// <summary>配置文件完整路径</summary>
        public static string ConfigPath
        {
            get
            {
                // The path is rebuilt on every access; ApplicationData is the per-user roaming
                // folder, so each Windows user has a separate config.
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "MeldeRex", "plugins.json");
            }
        }

        /// <summary>临时插件工作目录（每个插件一个子目录）</summary>
        public static string PluginsDir
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "MeldeRex", "Plugins");
            }
        }

        /// <summary>
        /// 将 DLL 复制到插件工作目录（解除对源文件的锁定）
        /// 返回工作目录下的副本路径
        /// </summary>
        public static string CopyToWorkingDir(string sourcePath, string pluginId)
        {
            // Each plugin ID gets its own subfolder, e.g. ID abc gives Plugins\abc;
            // CreateDirectory does nothing when the folder already exists.
            string workDir = Path.Combine(PluginsDir, pluginId);
            Directory.CreateDirectory(workDir);
            string destPath = Path.Combine(workDir, Path.GetFileName(sourcePath));
            // Every DLL already in the folder is moved out before the copy, so the folder normally
            // ends up holding only the new copy.
            foreach (var old in Directory.GetFiles(workDir, "*.dll"))
            {
                // MoveToRecycleBin queues a file it cannot move instead of throwing, so the direct
                // delete runs only if recording the path throws; all errors are swallowed here.
                try { MoveToRecycleBin(old); }
                catch { try { File.Delete(old); } catch { } }
            }
            // Overwrite is allowed because an old file with the same name may still be present
            // when it could not be moved; if that file is locked, File.Copy throws to the caller.
            File.Copy(sourcePath, destPath, true);
            return destPath;
        }

        // ========== 回收站路径 ==========

        /// <summary>删除/替换旧版前将文件移到这里。</summary>
        public static string RecycleBinDir
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "MeldeRex", "回收站");
            }
        }

        /// <summary>
        /// 把文件挪进回收站目录（时间戳化文件名，避免重名覆盖）。
        /// 挪不走（如文件被锁定）时不重试，直接登记到待清理列表稍后处理。
        /// </summary>
        public static void MoveToRecycleBin(string filePath)
        {
            // A missing file is ignored rather than queued.
            if (!File.Exists(filePath)) return;
            try
            {
                MoveFileToRecycleBinNoQueue(filePath);
            }
            catch
            {
                AddPendingCleanup(filePath);
            }
        }

        /// <summary>
        /// 供外部直接调用：把文件挪进回收站，失败抛异常。
        /// 调用方自行处理失败情况（AddPendingCleanup / 跳过等）。
        /// </summary>
        public static void MoveFileToRecycleBinNoQueue(string filePath)
        {
            if (!File.Exists(filePath)) return;
            Directory.CreateDirectory(RecycleBinDir);
            // The stamp has one-second resolution and is appended after the full file name, e.g.
            // x.dll becomes x.dll_ followed by the yyyyMMdd_HHmmss text, so it no longer matches
            // *.dll.
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string dest = Path.Combine(RecycleBinDir, Path.GetFileName(filePath) + "_" + timestamp);
            // 同一秒内已有同名文件时再加一段随机后缀。
            if (File.Exists(dest)) dest += "_" + Guid.NewGuid().ToString("N");
            // There is no catch here: a locked file makes File.Move throw, and the caller decides
            // whether to queue it.
            File.Move(filePath, dest);
        }

        /// <summary>
        /// 把整个工作目录移到回收站下带时间戳的文件夹。
        /// 移动失败时尝试逐文件挪，挪不动的登记到稍后清理。
        /// </summary>
        public static void MovePluginToRecycleBin(string pluginId)
        {
            string workDir = Path.Combine(PluginsDir, pluginId);
            if (!Directory.Exists(workDir)) return;
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // A second call within the same second finds this folder already present, so
            // Directory.Move throws and the per-file branch below runs.
            string dest = Path.Combine(RecycleBinDir, pluginId + "_" + timestamp);
            try
            {
                Directory.CreateDirectory(RecycleBinDir);
                Directory.Move(workDir, dest);
                return;
            }
            catch
            {
                // 目录整体移动失败（常见：Revit 进程正锁着里面的 DLL）。
                // 只尝试逐文件挪；挪不动的（锁定）登记到待清理列表。
                try
                {
                    // Files from subfolders land flat in the recycle folder, where same-second
                    // name clashes get a GUID suffix; locked files are queued one by one.
                    foreach (var f in Directory.GetFiles(workDir, "*", SearchOption.AllDirectories))
                        MoveToRecycleBin(f);
                    // This fails while any queued file is still inside; the error is swallowed and
                    // the folder itself is queued below.
                    Directory.Delete(workDir, true);
                }
                catch { }
            }

            // 仍然没清干净 → 登记到待清理列表。
            if (Directory.Exists(workDir))
                AddPendingCleanup(workDir);
        }

        /// <summary>
        /// 把一个路径加入待清理列表。
        /// 用途：正被锁定的旧 DLL 等，删不掉也移不走时，先登记稍后清理。
        /// </summary>
        public static void AddPendingCleanup(string path)
        {
            // If Load reported LoadFailed, Save returns false and the path is silently not
            // recorded.
            var config = Load();
            // The match is an exact string comparison, so an identical path is stored only once.
            if (!config.PendingCleanup.Contains(path))
            {
                config.PendingCleanup.Add(path);
                Save(config);
            }
        }

        /// <summary>
        /// 处理所有待清理路径（文件挪走、目录走回收站），仍清理不掉的保留下来再试。
        /// </summary>
        public static void ProcessPendingCleanup()
        {
            // The config is loaded once here and written once at the end.
            var config = Load();
            if (config.PendingCleanup.Count == 0) return;
            var still = new List<string>();
            foreach (var p in config.PendingCleanup)
            {
                bool done = false;
                if (File.Exists(p))
                {
                    try { MoveFileToRecycleBinNoQueue(p); done = true; } catch { }
                }
                else if (Directory.Exists(p))
                {
                    // 目录：走 MovePluginToRecycleBin 重试，
                    // 只在确实移不走时保留下来再试。
                    try
                    {
                        // Only the last path segment is passed, and MovePluginToRecycleBin
                        // rebuilds it under PluginsDir, so the folder acted on is the one with
                        // that name under PluginsDir.
                        MovePluginToRecycleBin(Path.GetFileName(p));
                    }
                    catch { }
                    // Success is judged by whether p is gone afterwards, not by the call
                    // returning.
                    done = !Directory.Exists(p);
                }
                else
                {
                    // A path that no longer exists counts as cleaned and is dropped.
                    done = true; // 已经不存在
                }
                if (!done) still.Add(p);
            }
            // Entries that were cleaned drop out here, and the whole config is written even when
            // nothing changed.
            config.PendingCleanup = still;
            Save(config);
        }

        /// <summary>清空回收站目录。</summary>
        public static void ClearRecycleBin()
        {
            // The folder is deleted recursively with no catch, so a locked file inside makes this
            // throw to the caller.
            if (Directory.Exists(RecycleBinDir))
                Directory.Delete(RecycleBinDir, true);
        }

        // ========== 内置插件墓碑 ==========

        public static string TombstonePath
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "MeldeRex", "builtin_tombstones.json");
            }
        }

        /// <summary>读取内置插件墓碑列表。</summary>
        public static List<string> LoadTombstones()
        {
            try
            {
                // A missing file, an unreadable file and bad JSON all read as an empty list.
                if (!File.Exists(TombstonePath)) return new List<string>();
                var json = File.ReadAllText(TombstonePath);
                return JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>把一个内置插件名加入墓碑列表。</summary>
        public static void AddTombstone(string builtinName)
        {
            try
            {
                var list = LoadTombstones();
                // Each name is stored once, and errors anywhere in the method are swallowed.
                if (list.Contains(builtinName)) return;
                list.Add(builtinName);
                var dir = Path.GetDirectoryName(TombstonePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(TombstonePath, JsonConvert.SerializeObject(list, Formatting.Indented));
            }
            catch { }
        }

        /// <summary>
        /// 加载配置
        /// </summary>
        public static PluginConfigData Load()
        {
            try
            {
                // On a first run with no file, the default is returned without writing it; nothing
                // reaches disk until Save is called.
                if (!File.Exists(ConfigPath)) return CreateDefault();

                string json = File.ReadAllText(ConfigPath);
                var config = JsonConvert.DeserializeObject<PluginConfigData>(json);

                if (config == null) return CreateDefault();
                // This guarantees at least one tab, so every Load result has a non-empty Tabs
                // list.
                if (config.Tabs == null || config.Tabs.Count == 0)
                {
                    config.Tabs = new List<TabConfig>
                    {
                        new TabConfig { Name = "MeldeRex" }
                    };
                }

                return config;
            }
            catch
            {
                // 文件在却读不出（被占用或损坏）：默认配置带上标记，Save 不拿它覆盖原文件。
                var failed = CreateDefault();
                // Only this path sets LoadFailed; the flag is JsonIgnore, so it is never written
                // to the file.
                failed.LoadFailed = true;
                return failed;
            }
        }

        /// <summary>
        /// 保存配置
        /// </summary>
        public static bool Save(PluginConfigData config)
        {
            // A default built after a failed read is never persisted, so it cannot replace a file
            // that exists but was locked or corrupt.
            if (config.LoadFailed) return false;
            try
            {
                string dir = Path.GetDirectoryName(ConfigPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                // The stored version is reset to 1.0 on every save, whatever the object held.
                config.Version = "1.0";
                string json = JsonConvert.SerializeObject(config, Formatting.Indented);
                File.WriteAllText(ConfigPath, json);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 根据插件ID查找插件
        /// </summary>
        public static PluginInfo FindPlugin(PluginConfigData config, string id)
        {
            // The first plugin with an exactly equal Id is returned; the result is null when
            // Plugins is null or nothing matches.
            return config.Plugins?.Find(p => p.Id == id);
        }

        /// <summary>
        /// 创建默认配置。
        /// </summary>
        private static PluginConfigData CreateDefault()
        {
            return new PluginConfigData
            {
                Version = "1.0",
                Plugins = new List<PluginInfo>(),
                Tabs = new List<TabConfig>
                {
                    new TabConfig { Name = "MeldeRex" }
                }
            };
        }
    }
}
