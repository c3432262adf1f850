using Belvalio.Core.Files;

namespace Belvalio.App.Tools;

/// <summary>改名预览里的一行。列表没有模板，直接显示 ToString：原名 → 新名，再跟状态。</summary>
public sealed record RenamePreviewRow(string OldName, string NewName, string Status)
{
    public static RenamePreviewRow From(RenamePlan plan) => new(plan.Source.Name, plan.NewFileName, plan.Status);

    public override string ToString() => $"{OldName} → {NewName}　（{Status}）";
}
