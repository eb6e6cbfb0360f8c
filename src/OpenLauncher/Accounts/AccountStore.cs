/*
 * Keeps the in-memory account list and the encrypted account file in step. The list loads lazily
 * on first access under Lock, decoding either the magic-prefixed DPAPI form or a plain JSON file;
 * an unreadable file is backed up and the list starts empty. AddOrUpdate and Remove change the
 * list under Lock, then Save serialises a snapshot and writes it through a temporary file under
 * FileLock, and Changed fires last. Snapshot sequence numbers let a newer snapshot win when saves
 * from several threads reach the disk out of order. The selected account is an Id kept in Settings
 * and resolved against the list.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using OpenLauncher.Core;

namespace OpenLauncher.Accounts
{
    /// <summary>
    /// 账户列表的唯一真相：Paths.Accounts 指向的账户文件。
    ///
    /// 存储格式：魔数 + ProtectedData.Protect(JSON, CurrentUser, entropy) 的密文字节。
    /// 这里装的都是长期令牌（Microsoft refresh_token、Yggdrasil accessToken），不明文落盘。
    ///
    /// DPAPI/CurrentUser：同一份文件在另一台电脑或另一个 Windows 用户下解不开，
    /// 这时旧文件会被备份，需要重新登录。
    /// </summary>
    public static class AccountStore
    {
        /// <summary>魔数：'O','L','A','C' + 1。</summary>
        private static readonly byte[] Magic = { (byte)'O', (byte)'L', (byte)'A', (byte)'C', 1 };
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; a different value would leave
        /// existing files undecryptable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("OpenLauncher/accounts/v1 — DPAPI entropy");

        /// <summary>
        /// Guards _list and _snapshot and is taken during loading; Save releases it before it
        /// encrypts and writes.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>读写账户文件串行化。</summary>
        private static readonly object FileLock = new object();
        /// <summary>
        /// Volatile so that the unlocked fast check in EnsureLoaded sees a value another thread set
        /// under Lock.
        /// </summary>
        private static volatile bool _loaded;
        /// <summary>
        /// Replaced wholesale by LoadCore and changed in place by AddOrUpdate and Remove, always
        /// under Lock. All hands out a new list that holds these same Account objects, so editing
        /// one of them changes stored state without saving it.
        /// </summary>
        private static List<Account> _list = new List<Account>();
        /// <summary>Save 的快照序号：先拼好的旧快照不能盖掉已经写盘的新快照。</summary>
        private static long _snapshot, _written;

        /// <summary>列表发生变化（账户页要把自己挂过来刷新）。</summary>
        public static event Action Changed;

        /// <summary>账户列表快照（副本，随便改不影响存储）。</summary>
        public static List<Account> All { get { EnsureLoaded(); lock (Lock) return new List<Account>(_list); } }

        public static int Count { get { EnsureLoaded(); lock (Lock) return _list.Count; } }

        public static Account Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            EnsureLoaded();
            // Returns the stored instance, not a copy, so callers such as AccountService change it
            // directly.
            lock (Lock) return _list.FirstOrDefault(a => a.Id == id);
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // The second check under Lock stops two first callers from both loading.
            lock (Lock) { if (_loaded) return; LoadCore(); }
        }

        /// <summary>强制重读磁盘。</summary>
        public static void Load()
        {
            // Unlike EnsureLoaded, this reloads even when the list is already loaded, discarding
            // unsaved in-memory edits, and then notifies listeners.
            lock (Lock) { LoadCore(); }
            RaiseChanged();
        }

        private static void LoadCore()
        {
            // Set before reading, so a failed load still counts as loaded and the empty list is
            // kept instead of being retried on every access.
            _loaded = true;
            var list = new List<Account>();
            string path = Paths.Accounts;
            try
            {
                if (File.Exists(path))
                {
                    byte[] raw;
                    lock (FileLock) raw = File.ReadAllBytes(path);
                    string json = Decode(raw, path);
                    if (json != null)
                    {
                        var root = JNode.Parse(json);
                        // Accepts both a bare array and the object with version and accounts that
                        // Save writes.
                        var items = root.IsArr ? root : root["accounts"];
                        foreach (var n in items)
                        {
                            var a = Account.FromJson(n);
                            if (a == null) continue;
                            // A repeated id, e.g. two entries that both have id "abc", gives the
                            // second one a fresh Guid so that Find and the selected Id stay
                            // unambiguous; entries with the same DedupeKey are not merged here.
                            if (list.Any(x => x.Id == a.Id)) a.Id = Guid.NewGuid().ToString("N");
                            list.Add(a);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("读取账户列表失败，已从空列表开始：" + ex.Message);
                // Any failure discards the partly built list; the bad file is copied aside and
                // stays in place until the next Save overwrites it.
                Backup(path, "broken");
                list.Clear();
            }
            _list = list;
            Log.Info(string.Format("已加载 {0} 个账户", list.Count));
        }

        /// <summary>文件：新格式（魔数+DPAPI）/ 迁移前的明文 JSON / 解不开。</summary>
        private static string Decode(byte[] raw, string path)
        {
            // An empty file means no accounts and no backup is made.
            if (raw.Length == 0) return null;
            if (StartsWithMagic(raw))
            {
                // The ciphertext is everything after the magic prefix.
                var cipher = new byte[raw.Length - Magic.Length];
                Buffer.BlockCopy(raw, Magic.Length, cipher, 0, cipher.Length);
                try
                {
                    var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(plain);
                }
                catch (CryptographicException ex)
                {
                    Log.Warn("账户文件无法解密（可能是从别的电脑或别的 Windows 用户拷来的），需要重新登录。旧文件已备份。原因：" + ex.Message);
                    // Returning null leaves the list empty; the next Save then overwrites this
                    // file with one encrypted for the current user.
                    Backup(path, "undecryptable");
                    return null;
                }
            }
            // 没有魔数：迁移前的明文 JSON。
            string text = Encoding.UTF8.GetString(raw).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            if (text.StartsWith("{") || text.StartsWith("["))
            {
                // 只读不写；下一次 Save 才加密落盘。
                Log.Warn("账户文件是未加密的 JSON，将在下次保存时加密");
                return text;
            }
            Log.Warn("账户文件格式无法识别，已备份并从空列表开始");
            Backup(path, "unknown");
            return null;
        }

        private static bool StartsWithMagic(byte[] raw)
        {
            // A file shorter than the prefix cannot carry it and falls through to the plaintext
            // check.
            if (raw.Length < Magic.Length) return false;
            for (int i = 0; i < Magic.Length; i++)
                if (raw[i] != Magic[i]) return false;
            return true;
        }

        private static void Backup(string path, string tag)
        {
            // Failures here are only logged, so a failed backup never stops a load.
            try
            {
                if (!File.Exists(path)) return;
                // The backup name combines the path, the reason tag and the local time to the
                // second; the copy overwrites an earlier backup with the same tag made within the
                // same second.
                string bak = string.Format("{0}.{1}-{2:yyyyMMdd-HHmmss}.bak", path, tag, DateTime.Now);
                lock (FileLock) File.Copy(path, bak, true);
                Log.Info("已备份旧账户文件：" + Path.GetFileName(bak));
            }
            catch (Exception ex) { Log.Warn("备份账户文件失败：" + ex.Message); }
        }

        /// <summary>写盘：JSON → DPAPI 加密 → 魔数+密文。写入成功前旧文件保持不动。</summary>
        public static void Save()
        {
            EnsureLoaded();
            string json;
            long seq;
            // 拼 JSON 只读内存，锁只围这里——写盘时不攥着它。
            lock (Lock)
            {
                var arr = JNode.Arr();
                foreach (var a in _list) arr.Add(a.ToJson());
                json = JNode.Obj().Set("version", 1).Set("accounts", arr).ToJson(false);
                // The sequence number is taken under the same lock as the snapshot, so a higher
                // number always means a newer list.
                seq = ++_snapshot;
            }
            try
            {
                byte[] plain = Encoding.UTF8.GetBytes(json);
                // Uses the same entropy and CurrentUser scope as Decode, so only the same Windows
                // user can read the file back.
                byte[] cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                var packed = new byte[Magic.Length + cipher.Length];
                Buffer.BlockCopy(Magic, 0, packed, 0, Magic.Length);
                Buffer.BlockCopy(cipher, 0, packed, Magic.Length, cipher.Length);

                string path = Paths.Accounts;
                lock (FileLock)
                {
                    // A snapshot older than one already written is dropped; e.g. if save 5 reached
                    // the disk before save 4, save 4 returns here without writing.
                    if (seq < _written) return;
                    Util.EnsureParent(path);
                    string tmp = path + ".tmp";
                    // Writing to a sibling .tmp file first leaves the existing file whole if this
                    // write fails.
                    File.WriteAllBytes(tmp, packed);
                    if (File.Exists(path))
                    {
                        // If File.Replace throws, the old file is deleted and the temp file moved
                        // in its place, so for a moment no account file exists.
                        try { File.Replace(tmp, path, null); }
                        catch (Exception) { File.Delete(path); File.Move(tmp, path); }
                    }
                    else File.Move(tmp, path);
                    _written = seq;
                }
            }
            catch (Exception ex) { Log.Error("保存账户列表失败", ex); throw new Exception("保存账户列表失败：" + ex.Message, ex); }
        }

        /// <summary>按同一对象、ID 或身份键覆盖；新账户追加。之后保存列表。</summary>
        public static void AddOrUpdate(Account a)
        {
            if (a == null) throw new ArgumentNullException("a");
            EnsureLoaded();
            // The uuid and the Yggdrasil server address are normalised before lookup so that
            // DedupeKey comparisons see their canonical forms.
            a.Uuid = AccountUtil.NormalizeUuid(a.Uuid);
            if (a.Type == AccountType.Yggdrasil && a.ServerUrl != null) a.ServerUrl = a.ServerUrl.TrimEnd('/');
            if (string.IsNullOrEmpty(a.Id)) a.Id = Guid.NewGuid().ToString("N");

            lock (Lock)
            {
                // Lookup order is the same instance, then the same Id, then the same identity key;
                // the first hit is replaced.
                int idx = _list.FindIndex(x => ReferenceEquals(x, a));
                if (idx < 0) idx = _list.FindIndex(x => x.Id == a.Id);
                if (idx < 0)
                {
                    string key = a.DedupeKey;
                    idx = _list.FindIndex(x => x.DedupeKey == key);
                }
                if (idx >= 0)
                {
                    // The incoming account takes the stored Id, e.g. a fresh login of a player
                    // already in the list keeps the old entry's Id and so stays selected.
                    a.Id = _list[idx].Id;
                    _list[idx] = a;
                    string key = a.DedupeKey;
                    // Other entries with the same identity are then dropped, so a list holding two
                    // copies of one player collapses to one.
                    _list.RemoveAll(x => !ReferenceEquals(x, a) && x.DedupeKey == key);
                }
                else _list.Add(a);
            }
            // If Save throws, the in-memory change stays, Changed is not raised and the exception
            // reaches the caller.
            Save();
            RaiseChanged();
        }

        /// <summary>删除；被删的是当前选中账户时清空选中（之后回退到第一个）。</summary>
        public static void Remove(Account a)
        {
            if (a == null) return;
            EnsureLoaded();
            bool removed;
            // Matching by instance or by Id means a clone of a stored account removes the stored
            // one.
            lock (Lock) removed = _list.RemoveAll(x => ReferenceEquals(x, a) || x.Id == a.Id) > 0;
            if (!removed) return;
            // Clearing the selected Id makes Selected fall back to the first remaining account.
            if (Settings.SelectedAccount == a.Id) Settings.SelectedAccount = "";
            Save();
            RaiseChanged();
        }

        /// <summary>当前选中账户；为空或失效时回退到第一个。</summary>
        public static Account Selected
        {
            get
            {
                EnsureLoaded();
                string id = Settings.SelectedAccount;
                lock (Lock)
                {
                    if (_list.Count == 0) return null;
                    // An empty or stale Id resolves to the first account, and that fallback is not
                    // written back to Settings.
                    Account a = !string.IsNullOrEmpty(id) ? _list.FirstOrDefault(x => x.Id == id) : null;
                    return a ?? _list[0];
                }
            }
            set
            {
                string id = (value == null) ? "" : value.Id;
                // Setting the already-selected Id does nothing, so Changed fires only on a real
                // change.
                if (Settings.SelectedAccount == id) return;
                Settings.SelectedAccount = id;
                RaiseChanged();
            }
        }

        private static void RaiseChanged()
        {
            // Handler exceptions are logged here, so a failing subscriber cannot turn a completed
            // save or removal into an error for the caller.
            var h = Changed;
            if (h == null) return;
            try { h(); }
            catch (Exception ex) { Log.Error("账户列表变更通知出错", ex); }
        }
    }
}
