namespace ParakendeTakip.Models
{
    // Licence panel /api/auth/* bodies. They go out and come back with the System.Text.Json web
    // defaults (camelCase); LoginResponse is also kept in session.json with the default options.

    public class RegisterRequest
    {
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string ProgramName { get; set; } = string.Empty;
        public string HardwareId { get; set; } = string.Empty;
    }

    public class RegisterResponse
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class LoginRequest
    {
        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string ProgramName { get; set; } = string.Empty;
        public string HardwareId { get; set; } = string.Empty;
    }

    /// <summary>
    /// The panel's answer to login and validate-session; a successful one is the saved session.
    /// </summary>
    public class LoginResponse
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public int? CustomerId { get; set; }
        public int? UserId { get; set; }
        public int? LicenseId { get; set; }
        public string? ProgramName { get; set; }
        public string? UserName { get; set; }
        public DateTime? ExpireDate { get; set; }
        public bool IsUnlimited { get; set; }
        public bool CloudBackupEnabled { get; set; }
    }

    public class SessionValidationRequest
    {
        public int? CustomerId { get; set; }
        public int? UserId { get; set; }
        public int? LicenseId { get; set; }
        public string ProgramName { get; set; } = string.Empty;
        public string HardwareId { get; set; } = string.Empty;
        public string HardwareHash { get; set; } = string.Empty;
    }
}
