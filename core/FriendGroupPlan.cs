/*
 * What a friend/group run should do: the chosen friends (added by LINE ID first when one is given),
 * the group members picked by their visible name, the group name and the group image, and the checks
 * that refuse a plan with nothing to do or missing parts.
 */
namespace OaPlatform.Core;

/// In the order of the image combo: none, chat background, group profile.
public enum GroupImageKind { None, ChatBackground, GroupProfile }

public sealed record FriendTarget(string LineId, string ExpectedDisplayName);

public sealed class FriendGroupPlan
{
    public FriendGroupPlan(IReadOnlyList<FriendTarget> targets, bool createGroup, string groupName, GroupImageKind imageKind, string imagePath, bool useVisibleFriends, bool builtInBackground)
    {
        Friends = targets.ToList();
        Members = targets.Where(target => !string.IsNullOrWhiteSpace(target.ExpectedDisplayName)).ToList();
        (CreateGroup, GroupName, ImageKind, ImagePath, UseVisibleFriends, BuiltInBackground) = (createGroup, groupName, imageKind, imagePath, useVisibleFriends, builtInBackground);
    }

    /// Every chosen row; those with a LINE ID are added as friends before the group is made.
    public IReadOnlyList<FriendTarget> Friends { get; }
    /// The rows that join the group, tapped by their visible name.
    public IReadOnlyList<FriendTarget> Members { get; }
    public bool CreateGroup { get; }
    public string GroupName { get; }
    public GroupImageKind ImageKind { get; }
    public string ImagePath { get; }
    public bool UseVisibleFriends { get; }
    public bool BuiltInBackground { get; }

    public void Validate()
    {
        if (!CreateGroup && Friends.All(friend => string.IsNullOrWhiteSpace(friend.LineId)))
            throw new InvalidOperationException("ไม่มีงานให้ทำ · เลือกสร้างกลุ่ม หรือใส่ LINE ID ของเพื่อนที่จะเพิ่ม");
        if (CreateGroup && Members.Count == 0 && !UseVisibleFriends)
            throw new InvalidOperationException("ยังไม่ได้เลือกสมาชิกกลุ่ม");
        if (CreateGroup && string.IsNullOrWhiteSpace(GroupName))
            throw new ArgumentException("กรุณาตั้งชื่อกลุ่ม");
        if (CreateGroup && GroupName.Length > 50)
            throw new ArgumentException("ชื่อกลุ่มยาวเกิน 50 ตัวอักษร");
        if (ImageKind != GroupImageKind.None && !(ImageKind == GroupImageKind.ChatBackground && BuiltInBackground) && !File.Exists(ImagePath))
            throw new ArgumentException("ยังไม่ได้เลือกไฟล์ภาพ · เลือกภาพ หรือเปลี่ยนเป็นไม่เปลี่ยนภาพ");
    }
}

public interface IFriendGroupDataSource
{
    Task<FriendGroupPlan> LoadAsync(CancellationToken token);
}

public sealed class InMemoryFriendGroupDataSource(FriendGroupPlan plan) : IFriendGroupDataSource
{
    public Task<FriendGroupPlan> LoadAsync(CancellationToken token) => Task.FromResult(plan);
}
