// Stand-in for the distribution service: the accounts and apps it keeps in memory, and the rules of
// each call. Callers hold the lock on the Service object.
using System.Security.Cryptography;

class Refused : Exception
{
    public Refused(string message) : base(message) { }
}

class Account
{
    public string Email, Password, Name, Key;

    public object Reply() => new { userName = Name, userEmail = Email, userKey = Key };
}

class Build
{
    public int No;
    public byte[] File;
    public string FileName;
    public DateTime Created;
}

class StoredApp
{
    public string Key, Shortcut, Owner, Type, Identifier, Name, IsPublishToPublic, PublishRange, Password, Description;
    public List<Build> Builds = new();
}

class Service
{
    private readonly Dictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<StoredApp> apps = new();
    // What each user last prepared (type, identifier): a new app's upload takes it from here.
    private readonly Dictionary<string, (string Type, string Identifier)> prepared = new();

    public Account Register(string email, string password, string name)
    {
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(name))
        {
            throw new Refused("邮箱、姓名和密码都不能为空");
        }
        if (accounts.ContainsKey(email))
        {
            throw new Refused("该邮箱已被注册");
        }
        var account = new Account { Email = email, Password = password, Name = name, Key = Guid.NewGuid().ToString("N") };
        accounts[email] = account;
        return account;
    }

    public Account Login(string email, string password)
    {
        if (email == null || !accounts.TryGetValue(email, out var account) || account.Password != password)
        {
            throw new Refused("邮箱或密码错误");
        }
        return account;
    }

    public object ForgetPassword(string email)
    {
        if (email == null || !accounts.ContainsKey(email))
        {
            throw new Refused("该邮箱尚未注册");
        }
        return new { };
    }

    public StoredApp Find(string shortcut) => apps.FirstOrDefault(a => a.Shortcut == shortcut);

    public StoredApp AppByShortcut(string shortcut) => Find(shortcut) ?? throw new Refused("没有使用该短链接的应用");

    public object UploadPrepare(string userKey, string type, string identifier)
    {
        var owner = User(userKey);
        prepared[owner.Key] = (type, identifier);
        var existing = apps.FirstOrDefault(a => a.Owner == owner.Key && a.Type == type && a.Identifier == identifier);
        if (existing == null)
        {
            string shortcut;
            do
            {
                shortcut = new string(Enumerable.Range(0, 6).Select(_ => (char)('a' + RandomNumberGenerator.GetInt32(26))).ToArray());
            }
            while (Find(shortcut) != null);
            return new { shortcutUrl = shortcut };
        }
        return new
        {
            shortcutUrl = existing.Shortcut,
            parentApp = new
            {
                a_is_publish_to_public = existing.IsPublishToPublic,
                a_publish_range = existing.PublishRange,
                a_password = existing.Password,
                a_description = existing.Description
            }
        };
    }

    public StoredApp Upload(IFormCollection form, IFormFile file)
    {
        var owner = User(form["uKey"]);
        string shortcut = form["shortcut"];
        if (file == null || string.IsNullOrEmpty(shortcut))
        {
            throw new Refused("缺少安装包或短链接");
        }
        var stored = Find(shortcut);
        if (stored == null)
        {
            if (!prepared.TryGetValue(owner.Key, out var prepare))
            {
                throw new Refused("请先解析安装包");
            }
            stored = new StoredApp { Key = Guid.NewGuid().ToString("N"), Shortcut = shortcut, Owner = owner.Key, Type = prepare.Type, Identifier = prepare.Identifier };
            apps.Add(stored);
        }
        else if (stored.Owner != owner.Key)
        {
            throw new Refused("短链接已被占用");
        }
        stored.Name = form["name"];
        stored.IsPublishToPublic = form["isPublishToPublic"];
        stored.PublishRange = form["publishRange"];
        stored.Password = form["password"];
        stored.Description = form["updateDescription"];
        using var content = new MemoryStream();
        file.CopyTo(content);
        stored.Builds.Add(new Build { No = stored.Builds.Count + 1, File = content.ToArray(), FileName = file.FileName, Created = DateTime.Now });
        return stored;
    }

    public IEnumerable<object> ListMyPublished(string userKey, int page)
    {
        var owner = User(userKey);
        return apps.Where(a => a.Owner == owner.Key)
            .OrderByDescending(a => a.Builds[^1].Created)
            .Skip((page - 1) * 20).Take(20)
            .Select(a =>
            {
                var build = a.Builds[^1];
                return new
                {
                    appKey = a.Key,
                    appName = a.Name,
                    appVersionNo = build.No.ToString(),
                    appBuildVersion = build.No.ToString(),
                    appVersion = build.No.ToString(),
                    appCreated = build.Created.ToString("yyyy-MM-dd HH:mm:ss"),
                    appFileSize = build.File.Length.ToString(),
                    appType = a.Type == "ios" ? "1" : "2",
                    appIdentifier = a.Identifier,
                    appIcon = a.Key
                };
            }).ToList();
    }

    private Account User(string userKey) =>
        accounts.Values.FirstOrDefault(a => a.Key == userKey) ?? throw new Refused("用户不存在或登录已失效");
}
