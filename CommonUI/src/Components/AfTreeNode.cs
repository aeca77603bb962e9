using Krypton.Toolkit;

namespace CommonUI.Components;

/// <summary>
/// # Purpose
/// Provides AfTreeNode.
/// </summary>
public class AfTreeNode : KryptonTreeNode
{
    public const int INSTANCE = 0;
    public const int DATABASE = 1;
    public const int TABLE = 2;
    public const int INDEX = 3;
    /// <summary>
    /// Gets the optional user object associated with this tree node,
    /// used for storing custom metadata or state.
    /// </summary>
    public object UserObject { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="AfTreeNode"/> class with the specified user object.
    /// The node's text is set to the string representation of the user object.
    /// </summary>
    public AfTreeNode(object userObject) : base(userObject.ToString())
    {
        // The single-argument constructor calls ToString on the object, so a null object throws
        // before the node is created.
        UserObject = userObject;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AfTreeNode"/> class with the specified name and user object.
    /// </summary>
    public AfTreeNode(string name, object userObject) : base(name)
    {
        UserObject = userObject;
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="AfTreeNode"/> class with the specified name.
    /// UserObject is set to null.
    /// </summary>
    public AfTreeNode(string name) : base(name)
    {
        // The null! silences the compiler only, so this node's UserObject really is null. Callers
        // must allow for that, even though the property type is non-nullable.
        UserObject = null!;
    }

    public List<T> GetUserObjectAsList<T>()
    {
        // This is a direct cast, so an object that is not a List<T> throws InvalidCastException,
        // and a null object returns null.
        return (List<T>)UserObject;
    }

    /// <summary>
    /// Resolves the user object into a live instance.
    /// If <see cref="UserObject"/> is a <c>Func&lt;object&gt;</c> factory, the factory is invoked.
    /// Otherwise <see cref="UserObject"/> is returned unchanged.
    /// Returns null if no user object was attached.
    /// </summary>
    public object? ResolvePageInstance()
    {
        // Only an exact Func<object> is called; a Func with another return type is returned as is.
        // The factory runs again on every call, so each call returns a new instance.
        if (UserObject is Func<object> factory)
            return factory();
        return UserObject;
    }
}
