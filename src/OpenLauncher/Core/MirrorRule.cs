/*
 * Holds one address-rewrite rule and converts it to and from a JSON node. Group and name fall back
 * through StrOr, while from and to are read as-is. ToJson writes the same four keys FromJson
 * reads.
 */
namespace OpenLauncher.Core;

/// <summary>下载源优先级：0 官方优先，1 镜像优先，2 仅官方。</summary>
public enum SourceMode { OfficialFirst = 0, MirrorFirst = 1, OfficialOnly = 2 }

/// <summary>一条地址改写规则：以 <see cref="From"/> 开头的地址可以换成以 <see cref="To"/> 开头的镜像地址。</summary>
public class MirrorRule
{
    /// <summary>"game"（游戏文件）或 "mod"（Modrinth / CurseForge）。决定按哪个下载源设置排序。</summary>
    public string Group { get; }
    public string Name { get; }
    public string From { get; }
    public string To { get; }

    public MirrorRule(string group, string name, string from, string to)
    {
        Group = group;
        Name = name;
        From = from;
        To = to;
    }

    /// <summary>
    /// A rule missing group or name still loads, defaulting to "game" and the fixed custom label.
    /// </summary>
    public static MirrorRule FromJson(JNode n) =>
        new(n["group"].StrOr("game"), n["name"].StrOr("自定义"), n["from"].Str, n["to"].Str);

    public JNode ToJson() => JNode.Obj().Set("group", Group).Set("name", Name).Set("from", From).Set("to", To);
}
