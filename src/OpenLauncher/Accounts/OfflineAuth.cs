/*
 * Builds offline accounts that hold only a local name and a UUID, with no network check. Create
 * validates the name through IsValidName, then either derives the UUID from the name or normalizes
 * and checks one supplied by the caller.
 */
using System;
using OpenLauncher.Core;

namespace OpenLauncher.Accounts
{
    /// <summary>
    /// 离线账户：本地自定义用户名，不联网验证。游戏能启动，但无法进入正版服务器。
    /// UUID 按 Mojang 的规则由名字推导，同一个名字在不同启动器上会得到相同的角色。
    /// </summary>
    public static class OfflineAuth
    {
        /// <summary>创建离线账户。名字不合法时抛出 <see cref="ArgumentException"/>。</summary>
        public static Account Create(string name, string uuid = null)
        {
            // The name is trimmed before validation, so " Steve " is stored as "Steve".
            name = name?.Trim();
            if (!IsValidName(name, out var reason)) throw new ArgumentException(reason, nameof(name));

            string id;
            if (string.IsNullOrWhiteSpace(uuid))
            {
                id = Util.OfflineUuid(name);
            }
            else
            {
                id = AccountUtil.NormalizeUuid(uuid);
                // A supplied UUID is accepted only if it normalizes to 32 hex digits.
                if (!AccountUtil.IsHex32(id))
                    throw new ArgumentException("UUID 格式不正确：应为 32 位十六进制（可以带横线）", nameof(uuid));
            }
            return new Account { Type = AccountType.Offline, Name = name, Uuid = id };
        }

        /// <summary>游戏本身只接受 3~16 个字符并且不能含空格；更长/含特殊字符的名字可能无法联机。</summary>
        public static bool IsValidName(string name, out string reason)
        {
            reason = null;
            if (string.IsNullOrWhiteSpace(name)) { reason = "名字不能为空"; return false; }
            if (name.Length > 16) { reason = "名字不能超过 16 个字符"; return false; }
            foreach (var c in name)
                if (char.IsWhiteSpace(c)) { reason = "名字不能包含空格"; return false; }

            // This second pass only sets a warning in reason and still returns true. "ab" or
            // non-ASCII names are accepted, so callers should show reason even on success.
            bool safe = true;
            foreach (var c in name)
                if (!(c >= 'a' && c <= 'z') && !(c >= 'A' && c <= 'Z') && !(c >= '0' && c <= '9') && c != '_') { safe = false; break; }
            if (!safe) reason = "名字含有英文字母、数字、下划线以外的字符，部分服务器、模组可能无法正常处理";
            else if (name.Length < 3) reason = "名字少于 3 个字符，部分服务器可能会拒绝";
            return true;
        }
    }
}
