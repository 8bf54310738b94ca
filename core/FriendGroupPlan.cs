namespace OaPlatform.Core;

/// In the order of the image combo: none, chat background, group profile.
public enum GroupImageKind { None, ChatBackground, GroupProfile }

public sealed record FriendTarget(string LineId, string ExpectedDisplayName);

public sealed class FriendGroupPlan
{
    public FriendGroupPlan(IReadOnlyList<FriendTarget> targets, bool createGroup, string groupName, GroupImageKind imageKind, string imagePath, bool useVisibleFriends, bool builtInBackground)
        => throw new NotImplementedException();

    public IReadOnlyList<FriendTarget> Friends => throw new NotImplementedException();
    public IReadOnlyList<FriendTarget> Members => throw new NotImplementedException();
    public bool CreateGroup => throw new NotImplementedException();
    public string GroupName => throw new NotImplementedException();
    public GroupImageKind ImageKind => throw new NotImplementedException();
    public string ImagePath => throw new NotImplementedException();
    public bool UseVisibleFriends => throw new NotImplementedException();
    public bool BuiltInBackground => throw new NotImplementedException();

    public void Validate() => throw new NotImplementedException();
}

public interface IFriendGroupDataSource
{
    Task<FriendGroupPlan> LoadAsync(CancellationToken token);
}

public sealed class InMemoryFriendGroupDataSource(FriendGroupPlan plan) : IFriendGroupDataSource
{
    public Task<FriendGroupPlan> LoadAsync(CancellationToken token) => throw new NotImplementedException();
}
