/*
 * Wraps a license panel's HTTP API for registering, logging in and re-checking a customer session,
 * and turns every outcome into a response object instead of throwing. Public methods build a
 * request, trim its text fields and stamp it with the fixed program name. The two private senders
 * post the request, read the JSON reply and map transport failures to fixed error messages. The
 * session checks then sort those messages into valid, offline or invalid through
 * SessionValidationResult. Successful logins, and persisted sessions confirmed by the server, hand
 * the trimmed user name and hardware id to CustomerSessionStore.RememberCredentials.
 */
using ParakendeTakip.Models;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ParakendeTakip.Services
{
    public class ApiAuthService
    {
        /// <summary>
        /// Relative paths below are resolved against this address only when the constructor builds
        /// its own client.
        /// </summary>
        const string BaseUrl = "https://panel.license-portal.example";
        const string CustomerUserRegisterPath = "/api/auth/register";
        const string CustomerUserLoginPath = "/api/auth/login";
        const string SessionValidationPath = "/api/auth/validate-session";
        /// <summary>
        /// Sent as ProgramName in every register, login and session-validation request.
        /// </summary>
        const string ProgramName = "PerakendeTakip";

        /// <summary>
        /// The same client serves every call on this instance; the methods never dispose it.
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// An injected client is used as given, so it must already carry a base address for the
        /// relative paths to work. Without one, a new client gets this base URL and a 10 second
        /// timeout.
        /// </summary>
        public ApiAuthService(HttpClient? httpClient = null)
        {
            _httpClient = httpClient ?? new HttpClient
            {
                BaseAddress = new Uri(BaseUrl),
                Timeout = TimeSpan.FromSeconds(10)
            };
        }

        /// <summary>
        /// Never throws for network, timeout or parse problems; each one comes back as a failed
        /// RegisterResponse carrying a fixed message.
        /// </summary>
        public async Task<RegisterResponse> RegisterAsync(
            string firstName,
            string lastName,
            string phone,
            string userName,
            string password,
            string email,
            string hardwareId)
        {
            // Null inputs become empty strings and are still sent. The password is the only text
            // field left untrimmed, so surrounding spaces reach the server.
            var request = new RegisterRequest
            {
                FirstName = firstName?.Trim() ?? string.Empty,
                LastName = lastName?.Trim() ?? string.Empty,
                Phone = phone?.Trim() ?? string.Empty,
                UserName = userName?.Trim() ?? string.Empty,
                Password = password ?? string.Empty,
                Email = email?.Trim() ?? string.Empty,
                ProgramName = ProgramName,
                HardwareId = hardwareId?.Trim() ?? string.Empty
            };

            try
            {
                // This token covers both the POST and reading the body. Either running out
                // surfaces as TaskCanceledException, which the timeout catch handles.
                using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var response = await _httpClient.PostAsJsonAsync(CustomerUserRegisterPath, request, cancellationTokenSource.Token);

                RegisterResponse? registerResponse;
                // An unparsable body is treated like an empty one rather than as an unexpected
                // error.
                try
                {
                    registerResponse = await response.Content.ReadFromJsonAsync<RegisterResponse>(cancellationTokenSource.Token);
                }
                catch (JsonException)
                {
                    registerResponse = null;
                }

                // With no parsable body, the status code picks the message: 2xx means the reply
                // had the wrong shape, anything else means the request was rejected.
                if (registerResponse == null)
                {
                    return new RegisterResponse
                    {
                        Success = false,
                        ErrorMessage = response.IsSuccessStatusCode
                            ? "Kayit API beklenen yaniti donmedi."
                            : "Kayit istegi basarisiz oldu."
                    };
                }

                // A non-2xx reply keeps the server's own error text and gets the generic failure
                // message only when that text is blank.
                if (!response.IsSuccessStatusCode && string.IsNullOrWhiteSpace(registerResponse.ErrorMessage))
                {
                    registerResponse.ErrorMessage = "Kayit istegi basarisiz oldu.";
                }

                return registerResponse;
            }
            catch (HttpRequestException)
            {
                return new RegisterResponse
                {
                    Success = false,
                    ErrorMessage = "Lisans paneli API servisine ulasilamadi."
                };
            }
            catch (TaskCanceledException)
            {
                return new RegisterResponse
                {
                    Success = false,
                    ErrorMessage = "API istegi zaman asimina ugradi."
                };
            }
            catch (Exception)
            {
                return new RegisterResponse
                {
                    Success = false,
                    ErrorMessage = "Kayit sirasinda beklenmeyen bir hata olustu."
                };
            }
        }

        /// <summary>
        /// The caller sees the result unchanged; remembering the credentials is only a side effect
        /// of success.
        /// </summary>
        public async Task<LoginResponse> LoginAsync(string username, string password, string hardwareId)
        {
            var request = new LoginRequest
            {
                UserName = username?.Trim() ?? string.Empty,
                Password = password ?? string.Empty,
                ProgramName = ProgramName,
                HardwareId = hardwareId?.Trim() ?? string.Empty
            };

            // The 10 second budget here is separate from the client's own Timeout, and whichever
            // runs out first ends the call.
            var result = await SendLoginAsync(request, TimeSpan.FromSeconds(10));
            if (result.Success)
                CustomerSessionStore.RememberCredentials(request.UserName, request.HardwareId);

            return result;
        }

        /// <summary>
        /// Any blank argument returns Invalid with no network call.
        /// </summary>
        public async Task<SessionValidationResult> ValidatePersistedSessionAsync(string username, string password, string hardwareId)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(hardwareId))
                return SessionValidationResult.Invalid("Lisans dogrulamasi gerekli.");

            var request = new LoginRequest
            {
                UserName = username?.Trim() ?? string.Empty,
                Password = password ?? string.Empty,
                ProgramName = ProgramName,
                HardwareId = hardwareId?.Trim() ?? string.Empty
            };

            // The 3 second limit keeps a start-up check short; running past it counts as offline,
            // not invalid.
            var result = await SendLoginAsync(request, TimeSpan.FromSeconds(3));
            if (result.Success)
            {
                CustomerSessionStore.RememberCredentials(request.UserName, request.HardwareId);
                return SessionValidationResult.Valid(result);
            }

            // Offline is detected by exact ordinal match on the messages SendLoginAsync sets in
            // its HttpRequestException and TaskCanceledException catches. Changing either text
            // there means changing it here too, or outages will read as invalid licenses.
            if (string.Equals(result.ErrorMessage, "Lisans paneli API servisine ulasilamadi.", StringComparison.Ordinal)
                || string.Equals(result.ErrorMessage, "API istegi zaman asimina ugradi.", StringComparison.Ordinal))
            {
                return SessionValidationResult.Offline();
            }

            return SessionValidationResult.Invalid(result.ErrorMessage);
        }

        /// <summary>
        /// Checks an existing session by its ids plus hardware id and hash, with no password.
        /// Unlike the login paths it does not call RememberCredentials on success.
        /// </summary>
        public async Task<SessionValidationResult> RecheckSessionAsync(LoginResponse? session, string hardwareId, string hardwareHash)
        {
            // All three ids must have values and both hardware strings must be non-blank.
            // Otherwise the check fails locally as Invalid.
            if (session == null ||
                !session.CustomerId.HasValue ||
                !session.UserId.HasValue ||
                !session.LicenseId.HasValue ||
                string.IsNullOrWhiteSpace(hardwareId) ||
                string.IsNullOrWhiteSpace(hardwareHash))
            {
                return SessionValidationResult.Invalid("Lisans dogrulamasi gerekli.");
            }

            var request = new SessionValidationRequest
            {
                CustomerId = session.CustomerId,
                UserId = session.UserId,
                LicenseId = session.LicenseId,
                ProgramName = ProgramName,
                HardwareId = hardwareId.Trim(),
                HardwareHash = hardwareHash.Trim()
            };

            // Uses the same exact-message offline test as ValidatePersistedSessionAsync, which
            // works because SendSessionValidationAsync uses the same two transport messages.
            var result = await SendSessionValidationAsync(request, TimeSpan.FromSeconds(5));
            if (result.Success)
                return SessionValidationResult.Valid(result);

            if (string.Equals(result.ErrorMessage, "Lisans paneli API servisine ulasilamadi.", StringComparison.Ordinal)
                || string.Equals(result.ErrorMessage, "API istegi zaman asimina ugradi.", StringComparison.Ordinal))
            {
                return SessionValidationResult.Offline();
            }

            return SessionValidationResult.Invalid(result.ErrorMessage);
        }

        /// <summary>
        /// Any HTTP reply, even 404 or 500, counts as available; only an exception returns false.
        /// No token is passed, so only the client's Timeout bounds the wait.
        /// </summary>
        public async Task<bool> IsApiAvailableAsync()
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, "/");
                using var response = await _httpClient.SendAsync(request);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A JsonException from reading the body is not caught on its own here. A malformed reply
        /// therefore ends in the general catch and its unexpected-error message, not the
        /// wrong-shape message.
        /// </summary>
        private async Task<LoginResponse> SendLoginAsync(LoginRequest request, TimeSpan timeout)
        {
            try
            {
                using var cancellationTokenSource = new CancellationTokenSource(timeout);
                using var response = await _httpClient.PostAsJsonAsync(CustomerUserLoginPath, request, cancellationTokenSource.Token);
                // The timeout token is not passed to this read, so the body read is bounded only
                // by the client's Timeout.
                var loginResponse = await response.Content.ReadFromJsonAsync<LoginResponse>();

                if (loginResponse != null)
                {
                    if (!response.IsSuccessStatusCode && string.IsNullOrWhiteSpace(loginResponse.ErrorMessage))
                        loginResponse.ErrorMessage = "Giris islemi basarisiz oldu.";

                    return loginResponse;
                }

                return new LoginResponse
                {
                    Success = false,
                    ErrorMessage = response.IsSuccessStatusCode ? "API beklenen yaniti donmedi." : "Giris istegi basarisiz oldu."
                };
            }
            catch (HttpRequestException)
            {
                return new LoginResponse
                {
                    Success = false,
                    ErrorMessage = "Lisans paneli API servisine ulasilamadi."
                };
            }
            catch (TaskCanceledException)
            {
                return new LoginResponse
                {
                    Success = false,
                    ErrorMessage = "API istegi zaman asimina ugradi."
                };
            }
            catch (Exception)
            {
                return new LoginResponse
                {
                    Success = false,
                    ErrorMessage = "Beklenmeyen bir hata olustu. Lutfen tekrar deneyin."
                };
            }
        }

        /// <summary>
        /// Follows the same steps as SendLoginAsync but posts to the session-validation path and
        /// falls back to a validation-specific failure message.
        /// </summary>
        private async Task<LoginResponse> SendSessionValidationAsync(SessionValidationRequest request, TimeSpan timeout)
        {
            try
            {
                using var cancellationTokenSource = new CancellationTokenSource(timeout);
                using var response = await _httpClient.PostAsJsonAsync(SessionValidationPath, request, cancellationTokenSource.Token);
                var loginResponse = await response.Content.ReadFromJsonAsync<LoginResponse>();

                if (loginResponse != null)
                {
                    if (!response.IsSuccessStatusCode && string.IsNullOrWhiteSpace(loginResponse.ErrorMessage))
                        loginResponse.ErrorMessage = "Lisans dogrulamasi basarisiz oldu.";

                    return loginResponse;
                }

                return new LoginResponse
                {
                    Success = false,
                    ErrorMessage = response.IsSuccessStatusCode ? "API beklenen yaniti donmedi." : "Lisans dogrulamasi basarisiz oldu."
                };
            }
            catch (HttpRequestException)
            {
                return new LoginResponse
                {
                    Success = false,
                    ErrorMessage = "Lisans paneli API servisine ulasilamadi."
                };
            }
            catch (TaskCanceledException)
            {
                return new LoginResponse
                {
                    Success = false,
                    ErrorMessage = "API istegi zaman asimina ugradi."
                };
            }
            catch (Exception)
            {
                return new LoginResponse
                {
                    Success = false,
                    ErrorMessage = "Beklenmeyen bir hata olustu. Lutfen tekrar deneyin."
                };
            }
        }
    }

    /// <summary>
    /// Three states: valid with the server response, offline with no message, or invalid with a
    /// message. Callers should test IsValid and IsOffline rather than ErrorMessage, because Offline
    /// leaves ErrorMessage null.
    /// </summary>
    public class SessionValidationResult
    {
        public bool IsValid { get; set; }
        public bool IsOffline { get; set; }
        public string? ErrorMessage { get; set; }
        public LoginResponse? Response { get; set; }

        public static SessionValidationResult Valid(LoginResponse response) =>
            new SessionValidationResult { IsValid = true, Response = response };

        public static SessionValidationResult Offline() =>
            new SessionValidationResult { IsOffline = true };

        /// <summary>
        /// Leaves IsValid and IsOffline false; the message may be null when the server sent none.
        /// </summary>
        public static SessionValidationResult Invalid(string? errorMessage) =>
            new SessionValidationResult { ErrorMessage = errorMessage };
    }
}
