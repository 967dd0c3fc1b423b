/*
 * Supplies the industry page with its texts as further members of the partial AppText class. C#
 * accepts Chinese characters in identifiers, so nameof hands back the Chinese identifier itself as
 * the text, e.g. AppText.取消 returns "取消".
 */
namespace IntegratedManagement.Client;

/// <summary>Texts of the industry page; each text is its own name.</summary>
internal static partial class AppText
{
    /// <summary>
    /// Unlike its neighbours this name is Latin, so the text it yields is "FontFamily" rather than
    /// a Chinese word.
    /// </summary>
    internal static string FontFamily => nameof(FontFamily);
    internal static string 一级行业 => nameof(一级行业);
    internal static string 上级类型 => nameof(上级类型);
    internal static string 上级行业 => nameof(上级行业);
    internal static string 个 => nameof(个);
    internal static string 二级缩进 => nameof(二级缩进);
    internal static string 二级行业 => nameof(二级行业);
    internal static string 分类总数 => nameof(分类总数);
    internal static string 删除失败 => nameof(删除失败);
    internal static string 删除选中行业 => nameof(删除选中行业);
    internal static string 刷新列表 => nameof(刷新列表);
    internal static string 取消 => nameof(取消);
    internal static string 批量新增失败 => nameof(批量新增失败);
    internal static string 批量新增行业 => nameof(批量新增行业);
    internal static string 新增一级行业 => nameof(新增一级行业);
    internal static string 新增二级行业 => nameof(新增二级行业);
    internal static string 新增失败 => nameof(新增失败);
    internal static string 本级 => nameof(本级);
    internal static string 确定 => nameof(确定);
    /// <summary>
    /// 确定删除 and 确认删除 are two distinct members with two distinct texts; renaming one to the other's
    /// name would declare the same member twice and fail to compile.
    /// </summary>
    internal static string 确定删除 => nameof(确定删除);
    internal static string 确认删除 => nameof(确认删除);
    internal static string 类型 => nameof(类型);
    internal static string 编辑失败 => nameof(编辑失败);
    internal static string 编辑选中行业 => nameof(编辑选中行业);
    internal static string 行业加载失败 => nameof(行业加载失败);
    internal static string 行业名称 => nameof(行业名称);
    internal static string 请先在表格中选中一级行业 => nameof(请先在表格中选中一级行业);
    internal static string 选一级新增二级 => nameof(选一级新增二级);
    internal static string 逗号分隔批量行业 => nameof(逗号分隔批量行业);
}
