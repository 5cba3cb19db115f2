/*
 * Answers the UI's named-pipe IPC from memory. ServeAsync accepts connections. HandleAsync reads
 * one framed request, then either keeps the stream as a subscriber or writes back Answer's reply.
 * RunCommandAsync turns console lines into pushed notifications or changes to pairing, fleet,
 * grace and extension state. Request answers, command changes and the subscriber list are handled
 * under the _gate lock. Sessions issued by Unlock last ten minutes and decide which requests are
 * refused with ERR_LOCKED. Applied config sections raise the revision and push ConfigChanged to
 * subscribers.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviRo.Common.Accounts;
using TorviRo.Common.Configuration;
using TorviRo.Common.Ipc;
using TorviRo.Common.PrivafenId;
using TorviRo.Common.Protection;
using TorviRo.Common.SafeInternet;
using TorviRo.Common.Security;
using static TorviRo.Common.Ipc.GetPrivafenIdPairingStatusResponse;

namespace TorviRo.GuardServiceStandIn;

/// <summary>
/// The stand-in's state, its answer to each request kind the UI sends, and its console commands.
/// Stand-in only: it answers from memory and what it is told.
/// </summary>
public sealed class GuardStub
{
    public const string Help = """
        Commands ([] = optional):
          block <exe> [category]                            an app was blocked (by its category rule when one is given)
          timesup <exe>                                     an app was closed: its time ran out
          feed <platform>                                   a short-form video feed was blocked
          pause <exe> [seconds] [opens-today] [daily-limit] a mindful pause before an app opens
          warn <target> <minutes> [category]                a time limit is about to run out
          browser <name>                                    a browser was closed: the extension is missing in it
          approve [name]                                    approves the pending Privafen ID pairing
          org <name>                                        names the organisation fleet enrollment codes belong to
          grace <none|running|stoodDown>                    sets the removal grace the tray shows
          extension <browser>                               the extension reports from a browser (process name, e.g. chrome)
          help                                              this list
        """;

    private static readonly TimeSpan SessionLength = TimeSpan.FromMinutes(10);

    /// <summary>The apps the stand-in says are installed.</summary>
    private static readonly AppInventoryEntryResponse[] Inventory =
    [
        new() { DisplayName = "Block Builder", ExeName = "blockbuilder.exe" },
        new() { DisplayName = "Chat", ExeName = "chat.exe" },
        new() { DisplayName = "Video Player", ExeName = "videoplayer.exe" },
        new() { DisplayName = "Homework Notes", ExeName = "notes.exe" },
    ];

    private readonly object _gate = new();
    private readonly PinSessionOptions _pinOptions = new();
    private readonly Dictionary<string, DateTimeOffset> _sessions = [];
    private readonly Dictionary<string, (DateTimeOffset UnlockAt, bool LimitReached)> _pauses = [];
    private readonly List<Stream> _subscribers = [];
    private readonly Dictionary<(DateOnly Day, string Exe), int> _blocks = [];
    private GuardConfig _config = new();
    private int _failedPins;
    private DateTimeOffset _lockedOutUntil;
    private BeginPrivafenIdPairingRequest? _pairing;
    private string _pairingState = None;
    private DateTimeOffset _codeExpires;
    private string? _displayName;
    private string? _orgName;
    private string? _joinedOrg;
    private DateTimeOffset? _lastSync;
    private DateTimeOffset? _writesUntil;
    private string _graceState = RemovalGraceStates.None;
    private DateTimeOffset _graceNoticed;
    private readonly List<UserAccountInfo> _accounts =
    [
        new() { Username = Environment.UserName, IsAdministrator = true, IsEnabled = true, IsCurrentUser = true, IsBuiltIn = false },
        new() { Username = "Administrator", IsAdministrator = true, IsEnabled = false, IsCurrentUser = false, IsBuiltIn = true },
    ];
    private readonly Dictionary<string, DateTimeOffset> _extensionReports = new(StringComparer.OrdinalIgnoreCase);

    private static DateTimeOffset Now => DateTimeOffset.UtcNow;

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    private bool SignedIn => _pairingState == Paired || _joinedOrg is not null;

    /// <summary>Accepts connections until cancelled: one request each, or a subscription held open.</summary>
    public async Task ServeAsync(string pipeName, CancellationToken cancellationToken)
    {
        NamedPipeServerStream Listen() =>
            new(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        var pipe = Listen();
        while (true)
        {
            await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            // The next connection's listener waits before this one is answered.
            var next = Listen();
            _ = HandleAsync(pipe);
            pipe = next;
        }
    }

    private async Task HandleAsync(NamedPipeServerStream pipe)
    {
        using var reader = new StreamReader(pipe);
        try
        {
            if (await IpcFraming.ReadAsync(reader).ConfigureAwait(false) is not { } request)
            {
                return;
            }

            if (request.Kind == IpcMethods.Subscribe)
            {
                lock (_gate) _subscribers.Add(pipe);
                // Held until the UI hangs up.
                await reader.ReadLineAsync().ConfigureAwait(false);
                lock (_gate) _subscribers.Remove(pipe);
                return;
            }

            IpcEnvelope answer;
            try
            {
                answer = Answer(request);
            }
            catch (Exception ex)
            {
                answer = IpcEnvelope.Create(IpcMethods.Error, new IpcErrorResponse { Error = "ERR_INVALID", Message = ex.Message });
            }

            await IpcFraming.WriteAsync(pipe, answer).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // The UI hung up.
        }
    }

    private IpcEnvelope Answer(IpcEnvelope request)
    {
        lock (_gate)
        {
            var live = request.SessionToken is { } token && _sessions.TryGetValue(token, out var until) && until > Now;
            if (request.Kind == IpcMethods.ResolveAppName && !live)
            {
                return IpcEnvelope.Create(IpcMethods.Error, new IpcErrorResponse { Error = "ERR_LOCKED" });
            }

            object body = request.Kind switch
            {
                IpcMethods.GetConfig => _config,
                IpcMethods.ApplyConfigSections => Apply(request.BodyAs<ApplyConfigSectionsRequest>(), live),
                IpcMethods.UnlockPin => Unlock(request.BodyAs<UnlockPinRequest>().Pin),
                IpcMethods.LockSession => LockSession(request.BodyAs<LockSessionRequest>().SessionToken),
                IpcMethods.GrantLimitExtension => new GrantLimitExtensionResponse { Status = live ? "Ok" : "ERR_LOCKED" },
                IpcMethods.AnswerPause => AnswerPause(request.BodyAs<AnswerPauseRequest>()),
                IpcMethods.ResolveAppName => ResolveAppName(request.BodyAs<ResolveAppNameRequest>().Query),
                IpcMethods.BeginPrivafenIdPairing => BeginPairing(request.BodyAs<BeginPrivafenIdPairingRequest>(), live),
                IpcMethods.PrivafenIdGetPairingStatus => PairingStatus(),
                IpcMethods.PrivafenIdCancelPairing => CancelPairing(),
                IpcMethods.PrivafenIdGetAuthState => new GetPrivafenIdAuthStateResponse
                {
                    SignedIn = SignedIn,
                    DisplayName = SignedIn ? _displayName : null,
                    PairingAvailable = true,
                    Mode = !SignedIn ? null : _joinedOrg is not null ? nameof(PrivafenIdDeviceMode.Fleet)
                        : _pairing!.Mode is PrivafenIdPairingMode.Shared or PrivafenIdPairingMode.Fleet ? _pairing.Mode : nameof(PrivafenIdDeviceMode.DedicatedChild),
                    DelegatedWritesUntilUtc = _writesUntil,
                    OrganizationName = _joinedOrg,
                },
                IpcMethods.GetSyncStatus => new GetSyncStatusResponse { SignedIn = SignedIn, LastSyncUtc = _lastSync },
                IpcMethods.SyncNow => SyncNow(live),
                IpcMethods.SignOutPrivafenId => SignOut(live),
                IpcMethods.ApprovePrivafenIdWrites => ApproveWrites(request.BodyAs<ApprovePrivafenIdWritesRequest>().LockPin, live),
                IpcMethods.PreviewFleetEnrollment => Preview(request.BodyAs<PreviewFleetEnrollmentRequest>().Code, live),
                IpcMethods.JoinFleet => JoinFleet(request.BodyAs<JoinFleetRequest>().Code, live),
                IpcMethods.GetRemovalGraceStatus => new GetRemovalGraceStatusResponse
                {
                    State = _graceState,
                    Mode = _graceState == RemovalGraceStates.None ? null : RemovalGraceModes.Family,
                    NoticedAtUtc = _graceState == RemovalGraceStates.None ? null : _graceNoticed,
                    EndsNotBeforeUtc = _graceState == RemovalGraceStates.Running ? _graceNoticed + RemovalGraceOptions.Production.GraceLength : null,
                    StoodDownSinceUtc = _graceState == RemovalGraceStates.StoodDown ? _graceNoticed + RemovalGraceOptions.Production.GraceLength : null,
                },
                IpcMethods.GetDashboard => Dashboard(request.BodyAs<GetDashboardRequest>().LocalDate),
                IpcMethods.GetAppInventory => Inventory,
                IpcMethods.GetRecoveryCodeStatus => new GetRecoveryCodeStatusResponse
                {
                    Status = "Ok",
                    LastMode = _joinedOrg is not null ? RecoveryPaneModes.Fleet : RecoveryPaneModes.Family,
                },
                IpcMethods.ListUserAccounts => new ListUserAccountsResponse { Accounts = [.. _accounts] },
                IpcMethods.CreateChildAccount => CreateAccount(request.BodyAs<CreateChildAccountRequest>().Username, live),
                IpcMethods.DemoteAccountToStandard => new DemoteAccountToStandardResponse { Status = ChangeAccount(request.BodyAs<DemoteAccountToStandardRequest>().Username, live, demote: true) },
                IpcMethods.ResetAccountPassword => new ResetAccountPasswordResponse { Status = ChangeAccount(request.BodyAs<ResetAccountPasswordRequest>().Username, live, demote: false) },
                IpcMethods.GetBrowserExtensionStatus => new GetBrowserExtensionStatusResponse
                {
                    Browsers = [.. _extensionReports.Select(r => new BrowserExtensionSighting(r.Key, (Now - r.Value).TotalSeconds))],
                },
                _ => throw new InvalidDataException($"Unknown request kind {request.Kind}."),
            };
            return IpcEnvelope.Create(request.Kind, body);
        }
    }

    private ApplyConfigSectionsResponse Apply(ApplyConfigSectionsRequest request, bool live)
    {
        if (request.BaseRevision != _config.Revision)
        {
            return new() { Status = "ERR_CONFLICT", Revision = _config.Revision, CurrentSnapshot = _config };
        }

        // The setup wizard stores the first PIN before any session can exist.
        if (_config.Pin is not null && !live)
        {
            return new() { Status = "ERR_LOCKED", Revision = _config.Revision };
        }

        var node = JsonSerializer.SerializeToNode(_config, SectionPatcher.SerializerOptions)!.AsObject();
        foreach (var (name, section) in request.Sections)
        {
            if (!node.ContainsKey(name))
            {
                return new() { Status = "ERR_INVALID", Revision = _config.Revision, Error = $"No section named {name}." };
            }

            node[name] = JsonNode.Parse(section.GetRawText());
        }

        _config = node.Deserialize<GuardConfig>(SectionPatcher.SerializerOptions)! with { Revision = _config.Revision + 1 };
        _ = PushAsync(IpcMethods.ConfigChanged, new ConfigChangedNotification { Revision = _config.Revision, ChangedSections = [.. request.Sections.Keys], Origin = ChangeOrigins.LocalUi });
        return new() { Status = "Ok", Revision = _config.Revision, CurrentSnapshot = _config };
    }

    /// <summary>A day from what the stand-in holds: the blocks its console pushed and the config's limits; it tracks no usage.</summary>
    private GetDashboardResponse Dashboard(DateOnly date)
    {
        var blocks = _blocks.Where(block => block.Key.Day == date).ToList();
        var limits = _config.TimeLimits.Where(limit => limit.Days.Length == 0 || limit.Days.Contains(date.DayOfWeek)).ToList();
        return new()
        {
            Date = date,
            IsToday = date == Today,
            WithinRetentionWindow = true,
            ScreenTimeSeconds = 0,
            ProductiveSeconds = 0,
            BlockedAttemptsToday = blocks.Sum(block => block.Value),
            LimitsReachedCount = 0,
            SafeInternetState = _config.SafeInternetEnabled ? SafeInternetState.Active : SafeInternetState.Off,
            AppUsage = [.. blocks.Select(block => new DashboardAppUsageResponse
            {
                Target = block.Key.Exe,
                DisplayName = block.Key.Exe,
                Seconds = 0,
                HasLimit = limits.Any(limit => !limit.IsCategory && string.Equals(limit.Target, block.Key.Exe, StringComparison.OrdinalIgnoreCase)),
                LimitExceeded = false,
                BlockedAttemptCount = block.Value,
            })],
            WebsiteActivity = [],
            HourlyHistogram = new int[24],
            Limits = [.. limits.Select(limit => new DashboardLimitResponse
            {
                Target = limit.Target, IsCategory = limit.IsCategory, LimitMinutes = limit.DailyMinutes, UsedMinutes = 0, Exceeded = false, RemainingMinutes = limit.DailyMinutes,
            })],
            WeeklyScreenTime = [.. Enumerable.Range(-6, 7).Select(day => new DashboardDailyScreenTimeResponse { Date = date.AddDays(day), Seconds = 0 })],
            HasAnyData = blocks.Count > 0,
        };
    }

    private UnlockPinResponse Unlock(string pin)
    {
        if (_lockedOutUntil > Now)
        {
            return new() { Success = false, LockoutRemaining = _lockedOutUntil - Now };
        }

        if (PinHasher.Verify(pin, _config.Pin))
        {
            _failedPins = 0;
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _sessions[token] = Now + SessionLength;
            return new() { Success = true, Token = token, ExpiresAtUtc = _sessions[token] };
        }

        if (++_failedPins < _pinOptions.MaxFailedAttempts)
        {
            return new() { Success = false, RemainingAttempts = _pinOptions.MaxFailedAttempts - _failedPins };
        }

        _failedPins = 0;
        _lockedOutUntil = Now + _pinOptions.LockoutDuration;
        return new() { Success = false, LockoutRemaining = _pinOptions.LockoutDuration };
    }

    private LockSessionResponse LockSession(string token)
    {
        _sessions.Remove(token);
        return new() { Success = true };
    }

    private AnswerPauseResponse AnswerPause(AnswerPauseRequest answer)
    {
        if (!_pauses.TryGetValue(answer.PauseId, out var pause))
        {
            throw new InvalidDataException($"No pause {answer.PauseId} is open.");
        }

        var status = answer.Answer == "cancel" ? "Ok" : pause.LimitReached ? "LimitReached" : Now < pause.UnlockAt ? "TooEarly" : "Ok";
        if (status != "TooEarly")
        {
            _pauses.Remove(answer.PauseId);
        }

        return new() { Status = status };
    }

    /// <summary>"Block Builder" gives "blockbuilder.exe".</summary>
    private static ResolveAppNameResponse ResolveAppName(string query)
    {
        var name = new string((query.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? query[..^4] : query).Where(char.IsLetterOrDigit).ToArray());
        return new(name.Length == 0 ? null : name.ToLowerInvariant() + ".exe");
    }

    private BeginPrivafenIdPairingResponse BeginPairing(BeginPrivafenIdPairingRequest request, bool live)
    {
        if (!live)
        {
            return new() { Status = "ERR_LOCKED", Available = true };
        }

        _pairing = request;
        _pairingState = Waiting;
        _codeExpires = Now.AddMinutes(10);
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        Console.WriteLine($"Pairing code {code} ({request.Mode}) is waiting; type \"approve\" to approve it.");
        return new() { Status = "Ok", Available = true, Code = code, VerificationUrl = $"https://pairing.example/link?code={code}", ExpiresUtc = _codeExpires, IntervalSeconds = 5 };
    }

    private GetPrivafenIdPairingStatusResponse PairingStatus()
    {
        if (_pairingState == Waiting && _codeExpires <= Now)
        {
            _pairingState = Expired;
        }

        var waiting = _pairingState == Waiting;
        return new()
        {
            State = _pairingState,
            ExpiresUtc = waiting ? _codeExpires : null,
            IntervalSeconds = waiting ? 5 : 0,
            Mode = _pairing?.Mode,
            DisplayName = _pairingState == Paired ? _displayName : null,
        };
    }

    private CancelPrivafenIdPairingResponse CancelPairing()
    {
        if (_pairingState != Waiting)
        {
            return new() { Status = "NoActiveSession" };
        }

        _pairingState = None;
        return new() { Status = "Cancelled" };
    }

    private SyncNowResponse SyncNow(bool live)
    {
        if (!live || !SignedIn)
        {
            return new() { Status = live ? "NotSignedIn" : "ERR_LOCKED", SignedIn = SignedIn };
        }

        _lastSync = Now;
        return new() { Status = "Ok", SignedIn = true, LastSyncUtc = _lastSync };
    }

    private SignOutPrivafenIdResponse SignOut(bool live)
    {
        if (!live)
        {
            return new() { Status = "ERR_LOCKED" };
        }

        (_pairing, _pairingState, _displayName, _joinedOrg, _lastSync, _writesUntil) = (null, None, null, null, null, null);
        return new() { Status = "Ok" };
    }

    private ApprovePrivafenIdWritesResponse ApproveWrites(string lockPin, bool live)
    {
        var status = !live ? "ERR_LOCKED"
            : !SignedIn ? "NotSignedIn"
            : _pairing?.Mode != PrivafenIdPairingMode.Create ? "NotNeeded"
            : lockPin != _pairing.LockPin ? "InvalidLockPin"
            : "Ok";
        _writesUntil = status == "Ok" ? Now.AddMinutes(15) : _writesUntil;
        return new() { Status = status, WritesUntilUtc = status == "Ok" ? _writesUntil : null };
    }

    private PreviewFleetEnrollmentResponse Preview(string code, bool live)
    {
        var status = !live ? "ERR_LOCKED"
            : code.Length != 6 || !code.All(char.IsAsciiDigit) ? "ERR_INVALID"
            : _orgName is null ? "ERR_PAIRING_CODE_INVALID"
            : "Ok";
        return status == "Ok" ? new() { Status = status, OrgName = _orgName, ExpiresUtc = Now.AddDays(1) } : new() { Status = status };
    }

    private JoinFleetResponse JoinFleet(string code, bool live)
    {
        var status = Preview(code, live).Status;
        _joinedOrg = status == "Ok" ? _orgName : _joinedOrg;
        return new() { Status = status };
    }

    /// <summary>Runs one console line and says what it did.</summary>
    public async Task<string> RunCommandAsync(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string Rest(int from) => string.Join(' ', words.Skip(from));
        int? Number(int index) => words.Length > index && int.TryParse(words[index], out var n) ? n : null;
        try
        {
            switch (words.FirstOrDefault())
            {
                case "block":
                    lock (_gate) _blocks[(Today, words[1])] = _blocks.GetValueOrDefault((Today, words[1])) + 1;
                    return await PushAsync(IpcMethods.AppBlocked, new AppBlockedNotification
                    {
                        ExeName = words[1],
                        DisplayName = words[1],
                        RuleOrigin = words.Length > 2 ? "category" : "app",
                        Category = words.Length > 2 ? words[2] : null,
                        BlockedAtUtc = Now,
                    }).ConfigureAwait(false);
                case "timesup":
                    return await PushAsync(IpcMethods.AppBlocked, new AppBlockedNotification
                    {
                        ExeName = words[1], DisplayName = words[1], RuleOrigin = "app", BlockedAtUtc = Now, WasLimitExceeded = true,
                    }).ConfigureAwait(false);
                case "feed":
                    return await PushAsync(IpcMethods.ShortFormFeedBlocked, new ShortFormFeedBlockedNotification { PlatformId = words[1] }).ConfigureAwait(false);
                case "pause":
                    var pause = new PauseRequestedNotification
                    {
                        PauseId = Guid.NewGuid().ToString("N"),
                        ExeName = words[1],
                        DisplayName = words[1],
                        DurationSeconds = Number(2) ?? 10,
                        OpensToday = Number(3) ?? 0,
                        DailyOpenLimit = Number(4),
                        LimitReached = Number(4) is { } limit && (Number(3) ?? 0) >= limit,
                    };
                    lock (_gate) _pauses[pause.PauseId] = (Now.AddSeconds(pause.DurationSeconds), pause.LimitReached);
                    return await PushAsync(IpcMethods.PauseRequested, pause).ConfigureAwait(false);
                case "warn":
                    return await PushAsync(IpcMethods.LimitWarning, new LimitWarningNotification
                    {
                        Target = words[1], RemainingMinutes = int.Parse(words[2]), IsCategory = Rest(3) == "category", DisplayName = words[1],
                    }).ConfigureAwait(false);
                case "browser":
                    return await PushAsync(IpcMethods.BrowserClosed, new BrowserClosedNotification { DisplayName = Rest(1) }).ConfigureAwait(false);
                case "approve":
                    lock (_gate)
                    {
                        if (PairingStatus().State != Waiting)
                        {
                            return $"No pairing is waiting (state: {_pairingState}).";
                        }

                        _pairingState = Paired;
                        _displayName = words.Length > 1 ? Rest(1) : _pairing!.ChildName is { Length: > 0 } child ? child : "Privafen ID user";
                        return $"Paired as {_displayName}.";
                    }

                case "org":
                    lock (_gate) _orgName = Rest(1);
                    return $"Fleet enrollment codes now belong to {_orgName}.";
                case "grace":
                    lock (_gate)
                    {
                        _graceState = words[1] is RemovalGraceStates.Running or RemovalGraceStates.StoodDown ? words[1] : RemovalGraceStates.None;
                        _graceNoticed = _graceState == RemovalGraceStates.StoodDown ? Now - RemovalGraceOptions.Production.GraceLength : Now;
                    }

                    return await PushAsync(IpcMethods.ConfigChanged, new ConfigChangedNotification { Revision = _config.Revision, ChangedSections = [], Origin = ChangeOrigins.System }).ConfigureAwait(false);
                case "extension":
                    lock (_gate) _extensionReports[words[1]] = Now;
                    return $"The extension reported from {words[1]}.";
                default:
                    return Help;
            }
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or FormatException)
        {
            return Help;
        }
    }

    private async Task<string> PushAsync<T>(string kind, T notification)
    {
        Stream[] subscribers;
        lock (_gate) subscribers = [.. _subscribers];
        foreach (var subscriber in subscribers)
        {
            try
            {
                await IpcFraming.WriteAsync(subscriber, IpcEnvelope.Create(kind, notification)).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // Gone; its reader drops it.
            }
        }

        return $"Pushed {kind} to {subscribers.Length} subscriber(s).";
    }

    /// <summary>Adds a standard account; passwords are not kept.</summary>
    private CreateChildAccountResponse CreateAccount(string username, bool live)
    {
        if (!live || !AccountGuard.IsValidUsername(username) || _accounts.Any(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase)))
        {
            return new() { Status = live ? "ERR_INVALID" : "ERR_LOCKED" };
        }

        var account = new UserAccountInfo { Username = username, IsAdministrator = false, IsEnabled = true, IsCurrentUser = false, IsBuiltIn = false };
        _accounts.Add(account);
        return new() { Status = "Ok", Account = account };
    }

    /// <summary>Demotes an account or takes a new password for it (passwords are not kept).</summary>
    private string ChangeAccount(string username, bool live, bool demote)
    {
        var index = _accounts.FindIndex(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));
        if (!live || index < 0)
        {
            return live ? "ERR_INVALID" : "ERR_LOCKED";
        }

        if (demote)
        {
            _accounts[index] = _accounts[index] with { IsAdministrator = false };
        }

        return "Ok";
    }
}
