// Stand-in for the cloud API server: its in-memory data and rules. Sign-in and billing are plain
// stand-ins: one-time codes are printed to the console (no mail is sent), and every subscription
// is unpaid (EXPIRED) until a test's own call to SetActive marks it paid.
using System.Security.Cryptography;

namespace PosCloudApi;

/// <summary>
/// Keeps companies, branches, users, devices, sessions, one-time-code challenges and cash registers
/// in in-memory lists, and gives every company, branch, user and register an id from one shared
/// counter. The public sign-in, registration and code methods take a single lock themselves; the
/// session methods from TrustDevice through CloseCashRegister take none and run under the lock only
/// when WithSession calls them from its callback. Each code drawn is also recorded in Codes.
/// </summary>
public sealed class CloudData
{
    private const int MaxCodeAttempts = 3;
    private static readonly string[] Roles = { "ADMIN", "CAJERO", "MOZO" };

    private readonly object _gate = new();
    private int _nextId;

    public List<Company> Companies { get; } = new();
    public List<Branch> Branches { get; } = new();
    public List<User> Users { get; } = new();
    public List<Device> Devices { get; } = new();
    public List<Session> Sessions { get; } = new();
    public List<Challenge> Challenges { get; } = new();
    public List<CashRegister> CashRegisters { get; } = new();
    public List<PrintedCode> Codes { get; } = new();
    public decimal MonthlyPrice { get; set; } = 25000m;
    public AppRelease LatestRelease { get; set; } = new("1.0", "", false);

    /// <summary>A company with its main branch and a verified admin who signs in with the email.</summary>
    public Company CreateAccount(string companyName, string adminName, string email, string password)
    {
        lock (_gate)
        {
            return AddAccount(companyName, adminName, email, password, emailVerified: true).Company;
        }
    }

    public void SetActive(int companyId)
    {
        lock (_gate)
        {
            var company = Companies.Single(c => c.Id == companyId);
            company.Status = "ACTIVE";
            company.SubscriptionEndsAtUtc = DateTime.UtcNow.AddDays(30);
        }
    }

    public Reply Login(LoginBody body)
    {
        lock (_gate)
        {
            var name = body.Username?.Trim() ?? "";
            var user = Users.FirstOrDefault(u => name.Length > 0
                && (u.Username.Equals(name, StringComparison.OrdinalIgnoreCase) || u.Email.Equals(name, StringComparison.OrdinalIgnoreCase)));
            if (user is null || user.Password != body.Password)
                return new Reply(401, false, "Usuario o contraseña incorrectos.", new { loginState = "CREDENCIALES_INVALIDAS" });
            if (!user.Active)
                return new Reply(403, false, "El usuario está desactivado. Consultá con el administrador.", new { loginState = "ACCOUNT_SUSPENDED" });
            if (!user.EmailVerified)
                return new Reply(403, false, "Verificá tu correo antes de iniciar sesión.", new { loginState = "EMAIL_NO_VERIFICADO" });

            var company = CompanyOf(user);
            if (company.Status != "ACTIVE")
                return Expired(company);

            if (Devices.Any(d => d.UserId == user.Id && d.DeviceId == body.DeviceId && d.Trusted))
                return SignIn(user, body.DeviceId, body.DeviceName, body.Platform, trust: true);

            var challenge = NewChallenge(user, "NEW_DEVICE");
            var masked = Mask(OwnerEmail(user));
            return new Reply(200, true, "Nuevo dispositivo: te enviamos un código.", new
            {
                authenticated = false,
                loginState = "OTP_REQUIRED",
                otpChallenge = new { challengeToken = challenge.Token, maskedEmail = masked, purpose = challenge.Purpose, message = $"Ingresá el código que enviamos a {masked}." },
                subscription = SubscriptionOf(company),
            });
        }
    }

    public Reply Register(RegisterBody body)
    {
        lock (_gate)
        {
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(body.CompanyName)) errors.Add("El nombre del negocio es obligatorio.");
            if (string.IsNullOrWhiteSpace(body.AdminName)) errors.Add("Tu nombre es obligatorio.");
            if (string.IsNullOrWhiteSpace(body.Email) || !body.Email.Contains('@')) errors.Add("Ingresá un correo válido.");
            AddPasswordErrors(errors, body.Password, body.ConfirmPassword);
            if (errors.Count > 0)
                return new Reply(400, false, null, null, errors);

            var email = body.Email!.Trim();
            if (Users.Any(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase) || u.Username.Equals(email, StringComparison.OrdinalIgnoreCase)))
                return new Reply(409, false, "Ya existe una cuenta con ese correo.");

            var (_, admin) = AddAccount(body.CompanyName!.Trim(), body.AdminName!.Trim(), email, body.Password!, emailVerified: false);
            var challenge = NewChallenge(admin, "REGISTER");
            return new Reply(200, true, $"Te enviamos un código a {Mask(email)}.", new { challengeToken = challenge.Token, maskedEmail = Mask(email) });
        }
    }

    /// <summary>
    /// A registration or new-device code signs the user in (when the subscription allows it); a
    /// password-reset code only marks the challenge verified. A challenge takes MaxCodeAttempts
    /// wrong codes, then answers 429.
    /// </summary>
    public Reply VerifyOtp(VerifyOtpBody body)
    {
        lock (_gate)
        {
            var challenge = Challenges.FirstOrDefault(c => c.Token == body.ChallengeToken);
            if (challenge is null)
                return new Reply(400, false, "El código venció o no es válido. Pedí uno nuevo.");
            if (challenge.Attempts >= MaxCodeAttempts)
                return new Reply(429, false, "Demasiados intentos con este código.");
            if (challenge.Code != body.Code?.Trim())
            {
                challenge.Attempts++;
                return new Reply(400, false, "Código incorrecto.");
            }

            var user = Users.Single(u => u.Id == challenge.UserId);
            if (challenge.Purpose == "PASSWORD_RESET")
            {
                challenge.Verified = true;
                return new Reply(200, true, "Código verificado.", new
                {
                    loginState = "PASSWORD_RESET_READY",
                    otpChallenge = new { challengeToken = challenge.Token, maskedEmail = Mask(OwnerEmail(user)), purpose = challenge.Purpose, message = "" },
                });
            }

            Challenges.Remove(challenge);
            user.EmailVerified = true;
            var company = CompanyOf(user);
            return company.Status == "ACTIVE"
                ? SignIn(user, body.DeviceId, body.DeviceName, body.Platform, body.RememberDevice)
                : Expired(company);
        }
    }

    public Reply ResendOtp(ChallengeBody body)
    {
        lock (_gate)
        {
            var challenge = Challenges.FirstOrDefault(c => c.Token == body.ChallengeToken);
            if (challenge is null)
                return new Reply(400, false, "El código venció o no es válido. Volvé a empezar.");

            var user = Users.Single(u => u.Id == challenge.UserId);
            challenge.Token = NewToken();
            challenge.Code = NewCode(OwnerEmail(user), challenge.Purpose);
            challenge.Attempts = 0;
            return new Reply(200, true, "Te enviamos un nuevo código.", new { challengeToken = challenge.Token, maskedEmail = Mask(OwnerEmail(user)) });
        }
    }

    public Reply ForgotPassword(ForgotPasswordBody body)
    {
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(body.Email))
                return new Reply(400, false, null, null, new List<string> { "Ingresá tu correo." });

            var user = Users.FirstOrDefault(u => u.Email.Equals(body.Email.Trim(), StringComparison.OrdinalIgnoreCase));
            if (user is null)
                return new Reply(404, false, "No encontramos una cuenta con ese correo.");

            var challenge = NewChallenge(user, "PASSWORD_RESET");
            return new Reply(200, true, $"Te enviamos un código a {Mask(user.Email)}.", new { challengeToken = challenge.Token, maskedEmail = Mask(user.Email) });
        }
    }

    /// <summary>The code may be blank when the challenge was already verified.</summary>
    public Reply ResetPassword(ResetPasswordBody body)
    {
        lock (_gate)
        {
            var challenge = Challenges.FirstOrDefault(c => c.Token == body.ChallengeToken && c.Purpose == "PASSWORD_RESET");
            if (challenge is null)
                return new Reply(400, false, "El código venció o no es válido. Volvé a empezar.");
            if (!challenge.Verified && challenge.Code != body.Code?.Trim())
                return new Reply(400, false, "Código incorrecto.");

            var errors = new List<string>();
            AddPasswordErrors(errors, body.NewPassword, body.ConfirmPassword);
            if (errors.Count > 0)
                return new Reply(400, false, null, null, errors);

            Users.Single(u => u.Id == challenge.UserId).Password = body.NewPassword!;
            Challenges.Remove(challenge);
            return new Reply(200, true, "Tu contraseña fue actualizada.");
        }
    }

    public Reply LatestVersion(string origin)
    {
        lock (_gate)
        {
            var release = LatestRelease;
            var url = string.IsNullOrWhiteSpace(release.DownloadUrl)
                ? $"{origin}/downloads/RestaurantPosMAUI-{release.Version}.zip"
                : release.DownloadUrl;
            return new Reply(200, true, null, new { version = release.Version, downloadUrl = url, mandatory = release.Mandatory });
        }
    }

    /// <summary>Runs the call for a live session of an active user, else answers 401.</summary>
    public Reply WithSession(string token, Func<Session, Reply> call)
    {
        lock (_gate)
        {
            var session = Sessions.FirstOrDefault(s => s.Token == token && s.EndReason is null && s.ExpiresAtUtc > DateTime.UtcNow);
            if (session is null || !Users.Single(u => u.Id == session.UserId).Active)
                return new Reply(401, false, "Sesión inválida o vencida. Iniciá sesión nuevamente.");
            return call(session);
        }
    }

    public Reply TrustDevice(Session session, TrustDeviceBody body)
    {
        var device = TouchDevice(session.UserId, body.DeviceId, body.DeviceName, body.Platform);
        device.Trusted = body.Trust;
        return new Reply(200, true, body.Trust ? "Dispositivo recordado." : "Este dispositivo pedirá código la próxima vez.");
    }

    public Reply SubscriptionStatus(Session session)
    {
        var company = CompanyOf(UserOf(session));
        return new Reply(200, true, null, new { canUsePos = company.Status == "ACTIVE", subscription = SubscriptionOf(company) });
    }

    public Reply Checkout(Session session, string origin)
    {
        var company = CompanyOf(UserOf(session));
        const string message = "Completá el pago en el navegador.";
        return new Reply(200, true, message, new { checkoutUrl = $"{origin}/checkout/{company.Id}", message });
    }

    public Reply ListDevices(Session session, string? currentDeviceId) =>
        new(200, true, null, Devices
            .Where(d => d.UserId == session.UserId)
            .Select(d => new { d.DeviceId, d.DeviceName, d.Platform, d.LastUsedAtUtc, isCurrent = d.DeviceId == currentDeviceId, active = d.Trusted })
            .ToList());

    public Reply RevokeDevice(Session session, DeviceBody body)
    {
        var device = Devices.FirstOrDefault(d => d.UserId == session.UserId && d.DeviceId == body.DeviceId);
        if (device is null)
            return new Reply(404, false, "Dispositivo no encontrado.");
        device.Trusted = false;
        return new Reply(200, true, "Dispositivo revocado.");
    }

    public Reply EndSession(Session session, EndSessionBody body)
    {
        var target = Sessions.FirstOrDefault(s => s.SessionId == body.SessionId && s.UserId == session.UserId);
        if (target is null)
            return new Reply(404, false, "Sesión no encontrada.");
        target.EndReason = string.IsNullOrWhiteSpace(body.Reason) ? "LOGOUT" : body.Reason;
        return new Reply(200, true, "Sesión cerrada.");
    }

    public Reply ListBranches(Session session)
    {
        var companyId = UserOf(session).CompanyId;
        return new Reply(200, true, null, Branches.Where(b => b.CompanyId == companyId).Select(BranchView).ToList());
    }

    /// <summary>Creates (id null) or updates a branch; a new main branch takes the mark from the others.</summary>
    public Reply SaveBranch(Session session, int? id, BranchBody body)
    {
        var admin = UserOf(session);
        if (admin.Role != "ADMIN")
            return new Reply(403, false, "Solo un administrador puede gestionar sucursales.");
        if (string.IsNullOrWhiteSpace(body.Name))
            return new Reply(400, false, null, null, new List<string> { "El nombre de la sucursal es obligatorio." });

        var branch = id is null
            ? new Branch { Id = NextId(), CompanyId = admin.CompanyId }
            : Branches.FirstOrDefault(b => b.Id == id && b.CompanyId == admin.CompanyId);
        if (branch is null)
            return new Reply(404, false, "Sucursal no encontrada.");
        if (id is null)
            Branches.Add(branch);

        branch.Name = body.Name.Trim();
        branch.Address = body.Address?.Trim() ?? "";
        branch.Phone = body.Phone?.Trim() ?? "";
        branch.IsMain = body.IsMain;
        branch.Active = body.Active ?? branch.Active;
        if (branch.IsMain)
        {
            foreach (var other in Branches.Where(b => b.CompanyId == admin.CompanyId && b != branch))
                other.IsMain = false;
        }

        return new Reply(200, true, id is null ? "Sucursal creada." : "Sucursal actualizada.", BranchView(branch));
    }

    public Reply ListUsers(Session session)
    {
        var companyId = UserOf(session).CompanyId;
        return new Reply(200, true, null, Users.Where(u => u.CompanyId == companyId).Select(CompanyUserView).ToList());
    }

    /// <summary>Creates (id null) or updates an employee; a null password on update keeps the old one.</summary>
    public Reply SaveUser(Session session, int? id, UserBody body)
    {
        var admin = UserOf(session);
        if (admin.Role != "ADMIN")
            return new Reply(403, false, "Solo un administrador puede gestionar empleados.");

        var user = id is null ? null : Users.FirstOrDefault(u => u.Id == id && u.CompanyId == admin.CompanyId);
        if (id is not null && user is null)
            return new Reply(404, false, "Empleado no encontrado.");

        var username = body.Username?.Trim().ToLowerInvariant() ?? "";
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(body.Name)) errors.Add("El nombre es obligatorio.");
        if (id is null && username.Length < 3) errors.Add("El usuario debe tener al menos 3 caracteres.");
        if ((id is null || body.Password is not null) && (body.Password ?? "").Length < 8) errors.Add("La contraseña debe tener al menos 8 caracteres.");
        if (!Roles.Contains(body.Role)) errors.Add("Rol inválido.");
        if (!Branches.Any(b => b.Id == body.BranchId && b.CompanyId == admin.CompanyId && b.Active)) errors.Add("Sucursal inválida.");
        if (errors.Count > 0)
            return new Reply(400, false, null, null, errors);

        if (user is null)
        {
            if (Users.Any(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase)))
                return new Reply(409, false, "Ese usuario ya existe.");
            user = new User { Id = NextId(), CompanyId = admin.CompanyId, Username = username, EmailVerified = true };
            Users.Add(user);
        }

        user.Name = body.Name!.Trim();
        user.Role = body.Role!;
        user.BranchId = body.BranchId;
        user.Password = body.Password ?? user.Password;
        user.Active = body.Active ?? user.Active;
        return new Reply(200, true, id is null ? "Empleado creado." : "Empleado actualizado.", CompanyUserView(user));
    }

    /// <summary>One open register per branch; the branch defaults to the user's own.</summary>
    public Reply OpenCashRegister(Session session, CashOpenBody body)
    {
        var user = UserOf(session);
        var branchId = body.BranchId ?? user.BranchId;
        if (!Branches.Any(b => b.Id == branchId && b.CompanyId == user.CompanyId && b.Active))
            return new Reply(400, false, "Sucursal inválida.");
        if (CashRegisters.Any(c => c.BranchId == branchId && c.ClosedAtUtc is null))
            return new Reply(409, false, "Ya hay una caja abierta en esta sucursal.");

        var register = new CashRegister
        {
            Id = NextId(),
            CompanyId = user.CompanyId,
            BranchId = branchId!.Value,
            OpenedByUser = body.OpenedByUser ?? user.Username,
            OpenedAtUtc = body.OpenedAt ?? DateTime.UtcNow,
        };
        CashRegisters.Add(register);
        return new Reply(200, true, "Caja abierta en la nube.", register);
    }

    /// <summary>Closes the branch's open register; the difference is counted minus expected cash.</summary>
    public Reply CloseCashRegister(Session session, CashCloseBody body)
    {
        var user = UserOf(session);
        var branchId = body.BranchId ?? user.BranchId;
        var register = CashRegisters.LastOrDefault(c => c.BranchId == branchId && c.CompanyId == user.CompanyId && c.ClosedAtUtc is null);
        if (register is null)
            return new Reply(409, false, "No hay una caja abierta en esta sucursal.");

        register.ClosedByUser = body.ClosedByUser ?? user.Username;
        register.ClosedAtUtc = body.ClosedAt ?? DateTime.UtcNow;
        register.CountedCash = body.CountedCash;
        register.Totals = body.Totals;
        register.Difference = body.CountedCash - body.Totals?.ExpectedCash;
        return new Reply(200, true, "Caja cerrada en la nube.", register);
    }

    private (Company Company, User Admin) AddAccount(string companyName, string adminName, string email, string password, bool emailVerified)
    {
        var company = new Company { Id = NextId(), Name = companyName, Email = email };
        var branch = new Branch { Id = NextId(), CompanyId = company.Id, Name = "Casa central", IsMain = true };
        var admin = new User
        {
            Id = NextId(),
            CompanyId = company.Id,
            BranchId = branch.Id,
            Username = email.ToLowerInvariant(),
            Email = email,
            Name = adminName,
            Role = "ADMIN",
            Password = password,
            EmailVerified = emailVerified,
        };
        Companies.Add(company);
        Branches.Add(branch);
        Users.Add(admin);
        return (company, admin);
    }

    private Reply SignIn(User user, string? deviceId, string? deviceName, string? platform, bool trust)
    {
        var device = TouchDevice(user.Id, deviceId, deviceName, platform);
        device.Trusted |= trust;
        var session = new Session
        {
            Token = NewToken(),
            SessionId = Guid.NewGuid().ToString("N"),
            UserId = user.Id,
            DeviceId = device.DeviceId,
            ExpiresAtUtc = DateTime.UtcNow.AddHours(12),
        };
        Sessions.Add(session);

        var company = CompanyOf(user);
        return new Reply(200, true, $"Hola, {user.Name}.", new
        {
            authenticated = true,
            loginState = "SUBSCRIPTION_ACTIVE",
            token = session.Token,
            sessionId = session.SessionId,
            expiresAtUtc = session.ExpiresAtUtc,
            user = new
            {
                user.Id,
                user.BranchId,
                branch = Branches.Where(b => b.Id == user.BranchId).Select(BranchView).FirstOrDefault(),
                user.Username,
                user.Email,
                user.Name,
                user.Role,
            },
            company = new { company.Id, company.Name, logo = (string?)null },
            subscription = SubscriptionOf(company),
            requiresTrustDevicePrompt = !device.Trusted,
        });
    }

    private Reply Expired(Company company) =>
        new(403, false, $"La suscripción de {company.Name} no está paga. Renovala para seguir usando el POS.", new
        {
            authenticated = false,
            loginState = "SUBSCRIPTION_EXPIRED",
            subscription = SubscriptionOf(company),
        });

    private object SubscriptionOf(Company company)
    {
        var active = company.Status == "ACTIVE";
        return new
        {
            status = company.Status,
            trialActive = false,
            daysRemaining = active && company.SubscriptionEndsAtUtc is { } end ? (int)Math.Ceiling((end - DateTime.UtcNow).TotalDays) : 0,
            trialEndsAtUtc = (DateTime?)null,
            subscriptionEndsAtUtc = company.SubscriptionEndsAtUtc,
            monthlyPrice = MonthlyPrice,
            currency = "ARS",
            contactPhone = "",
            whatsAppUrl = "",
        };
    }

    private Device TouchDevice(int userId, string? deviceId, string? deviceName, string? platform)
    {
        var device = Devices.FirstOrDefault(d => d.UserId == userId && d.DeviceId == (deviceId ?? ""));
        if (device is null)
        {
            device = new Device { UserId = userId, DeviceId = deviceId ?? "" };
            Devices.Add(device);
        }

        device.DeviceName = deviceName ?? device.DeviceName;
        device.Platform = platform ?? device.Platform;
        device.LastUsedAtUtc = DateTime.UtcNow;
        return device;
    }

    private Challenge NewChallenge(User user, string purpose)
    {
        var challenge = new Challenge { Token = NewToken(), UserId = user.Id, Purpose = purpose, Code = NewCode(OwnerEmail(user), purpose) };
        Challenges.Add(challenge);
        return challenge;
    }

    private string NewCode(string email, string purpose)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        Codes.Add(new PrintedCode(email, purpose, code));
        Console.WriteLine($"[PosCloudApi] one-time code for {email} ({purpose}): {code}");
        return code;
    }

    private static void AddPasswordErrors(List<string> errors, string? password, string? confirm)
    {
        if ((password ?? "").Length < 8) errors.Add("La contraseña debe tener al menos 8 caracteres.");
        if (password != confirm) errors.Add("Las contraseñas no coinciden.");
    }

    /// <summary>Employees have no mailbox of their own: their codes go to the company's email.</summary>
    private string OwnerEmail(User user) => user.Email.Length > 0 ? user.Email : CompanyOf(user).Email;

    private Company CompanyOf(User user) => Companies.Single(c => c.Id == user.CompanyId);

    private User UserOf(Session session) => Users.Single(u => u.Id == session.UserId);

    private object BranchView(Branch b) => new { b.Id, b.CompanyId, b.Name, b.Address, b.Phone, b.IsMain, b.Active };

    private object CompanyUserView(User u) => new
    {
        u.Id,
        u.BranchId,
        u.Username,
        u.Name,
        u.Role,
        branchName = Branches.FirstOrDefault(b => b.Id == u.BranchId)?.Name,
        u.Active,
    };

    private int NextId() => ++_nextId;

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    private static string Mask(string email)
    {
        var at = email.IndexOf('@');
        return at <= 1 ? email : $"{email[0]}***{email[at..]}";
    }
}
