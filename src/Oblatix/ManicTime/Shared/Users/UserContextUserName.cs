namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user name in DOMAIN\name form; an e-mail form (name@domain) is read the same way.
/// </summary>
public class UserContextUserName
{
    public UserContextUserName(string domain, string name)
    {
        Domain = domain;
        Name = name;
    }

    public UserContextUserName(string userName)
    {
        var slash = userName.IndexOf('\\');
        var at = userName.LastIndexOf('@');
        (Domain, Name) = slash >= 0 ? (userName[..slash], userName[(slash + 1)..])
            : at >= 0 ? (userName[(at + 1)..], userName[..at])
            : (null, userName);
    }

    public string Domain { get; }

    public string Name { get; }

    public override string ToString() => Domain == null ? Name : Domain + "\\" + Name;
}

public class UserNotFoundException() : Exception("User not found.");
