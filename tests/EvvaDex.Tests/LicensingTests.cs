/*
 * Signs licences with a throwaway P-256 key in the form the verifier reads, Base64Url payload and
 * signature joined by a dot, and drives each licensing layer over them. SignedLicenceVerifier is
 * checked for tampering, device and time; LicenceSession and LicenceActivation run over FakeStore,
 * whose revision check behaves like an optimistic write; LicensedApplicationFlow and its monitor
 * run over FakeActivation, whose status the tests change by hand. HttpLicenceIssuer is pointed at
 * loopback servers through an environment variable that is set only while the issuer is built.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using EvvaDex.Core.Licensing;
using EvvaDex.Infrastructure.Licensing;

namespace EvvaDex.Tests;

public sealed class LicensingTests : IDisposable
{
    private const string Device = "device-a";
    private const string FormOnlyCode = "JKS-000000-000000-000000-000000";
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256); // throwaway, in memory only
    /// <summary>
    /// A day in the past, so the Verify calls can place the current time at offsets from it on
    /// either side.
    /// </summary>
    private readonly DateTimeOffset _issued = DateTimeOffset.UtcNow.AddDays(-1);

    public void Dispose() => _key.Dispose();

    [Fact]
    public void Verifier_AcceptsOnlyAnUntouchedLicenceForThisComputerWithinItsTime()
    {
        var verifier = new SignedLicenceVerifier(_key.ExportSubjectPublicKeyInfoPem());
        var trial = Sign(new { kind = "trial", deviceId = Device, issuedAt = _issued, expiresAt = _issued.AddDays(5) });
        var longer = Sign(new { kind = "trial", deviceId = Device, issuedAt = _issued, expiresAt = _issued.AddDays(500) });
        // The payload of the 500-day licence with the signature of the 5-day one, so the signature
        // no longer matches the claims.
        var tampered = longer.Split('.')[0] + "." + trial.Split('.')[1];

        Assert.Equal(LicenceValidationStatus.Valid, verifier.Verify(trial, Device, _issued.AddDays(1), out _));
        Assert.Equal(LicenceValidationStatus.Invalid, verifier.Verify(tampered, Device, _issued.AddDays(1), out _));
        Assert.Equal(LicenceValidationStatus.WrongComputer, verifier.Verify(trial, "device-b", _issued.AddDays(1), out _));
        // Exactly at expiresAt already counts as expired.
        Assert.Equal(LicenceValidationStatus.Expired, verifier.Verify(trial, Device, _issued.AddDays(5), out _));
        // A time before issuedAt is reported as a changed clock rather than as invalid.
        Assert.Equal(LicenceValidationStatus.ClockChanged, verifier.Verify(trial, Device, _issued.AddHours(-1), out _));
    }

    [Theory]
    [InlineData("none", LicenceSessionStatus.NotActivated)]
    [InlineData("corrupt", LicenceSessionStatus.RecoveryRequired)]
    [InlineData("clash", LicenceSessionStatus.Busy)]
    [InlineData("unwritable", LicenceSessionStatus.StorageUnavailable)]
    public async Task Session_ReportsTheStoresTrouble(string store, LicenceSessionStatus expected)
    {
        // Saved is null for none; otherwise each flag makes FakeStore fail in one way: a read that
        // throws, a write that is refused, or a write that throws.
        var states = new FakeStore
        {
            Saved = store == "none" ? null : PaidLicence(),
            Corrupt = store == "corrupt",
            Clash = store == "clash",
            Unwritable = store == "unwritable"
        };

        var result = await Session(states).CheckAsync(default);

        Assert.Equal(expected, result.Status);
        // None of these states lets the application be used.
        Assert.False(result.CanUseApplication);
    }

    [Fact]
    public async Task Deactivation_StaysPendingAfterAFailedRequestAndRetriesWithTheSameTransferId()
    {
        var store = new FakeStore { Saved = PaidLicence() };
        // Replies are dequeued one per request in order: 503, then JSON without a status, then
        // Accepted; a fourth request would find the queue empty.
        var replies = new Queue<LoopbackReply>([LoopbackReply.Text("text/plain", "", 503), LoopbackReply.Text("application/json", "{}"),
            LoopbackReply.Text("application/json", "{\"status\":\"Accepted\"}")]);
        using var server = new LoopbackServer(_ => replies.Dequeue());
        using var issuer = Issuer(server.Root.AbsoluteUri);
        var activation = new LicenceActivation(Session(store), issuer, Device);

        var paid = await activation.CheckAsync(default);
        // The first check writes the state back, moving the revision from 1 to 2.
        Assert.Equal((LicenceSessionStatus.PaidActive, 0, 2L), (paid.Status, paid.TransfersUsed, store.Saved!.Revision));

        var failed = await activation.DeactivateAsync(FormOnlyCode, default);
        // A failed request still records the deactivation as pending, and a later check keeps
        // reporting it.
        Assert.Equal((LicenceSessionStatus.DeactivationPending, ActivationReplyStatus.ServiceUnavailable), (failed.Licence.Status, failed.RequestStatus));
        Assert.Equal(LicenceSessionStatus.DeactivationPending, (await activation.CheckAsync(default)).Status);
        // The transfer id stored with the pending state is the one every retry has to send.
        var transferId = store.Saved.PendingTransferId;
        // A reply of {} with no status is read as an invalid response, and the state stays
        // pending.
        Assert.Equal(ActivationReplyStatus.InvalidResponse, (await activation.DeactivateAsync(FormOnlyCode, default)).RequestStatus);

        var retried = await activation.DeactivateAsync(FormOnlyCode, default);
        Assert.Equal((LicenceSessionStatus.Deactivated, ActivationReplyStatus.Accepted), (retried.Licence.Status, retried.RequestStatus));
        Assert.NotNull(transferId);
        // All three requests reached the server and each body carries the same transferId, so the
        // retries reuse it instead of starting a new transfer.
        Assert.Equal(3, server.Bodies.Count);
        Assert.All(server.Bodies, request => Assert.Equal(transferId, JsonDocument.Parse(request).RootElement.GetProperty("transferId").GetString()));
    }

    [Fact]
    public async Task Flow_ShowsActivationUntilUseIsAllowedAndAgainAfterManagement_AndExitStops()
    {
        var activation = new FakeActivation { Status = LicenceSessionStatus.NotActivated };
        var log = new List<string>();
        var flow = new LicensedApplicationFlow(activation);

        // The activation screen sets the status to PaidActive and reports success; the player asks
        // for management only on its first run, when the log holds two entries, so the flow shows
        // activation again and the player a second time before it ends.
        await flow.RunAsync(_ =>
        {
            log.Add("activation");
            activation.Status = LicenceSessionStatus.PaidActive;
            return Task.FromResult(true);
        }, (monitor, _) =>
        {
            log.Add("player");
            if (log.Count == 2) monitor.RequestManagementAfterPlayerCloses();
            return Task.CompletedTask;
        });
        Assert.Equal(["activation", "player", "activation", "player"], log);

        log.Clear();
        // With an expired trial the activation screen returns false, which ends the flow, and the
        // player never runs.
        activation.Status = LicenceSessionStatus.TrialExpired;
        await flow.RunAsync(_ => { log.Add("exit"); return Task.FromResult(false); }, (_, _) => { log.Add("player"); return Task.CompletedTask; });
        Assert.Equal(["exit"], log);
    }

    [Fact]
    public async Task Monitor_ReportsTheTrialEndOnce_ThenTheFlowAsksForALicence()
    {
        var activation = new FakeActivation { Status = LicenceSessionStatus.TrialActive };
        var lost = new List<LicenceSessionResult>();
        var activationShown = false;

        await new LicensedApplicationFlow(activation).RunAsync(_ =>
        {
            activationShown = true;
            return Task.FromResult(false);
        }, async (monitor, _) =>
        {
            // The status turns to TrialExpired before two checks, and the event has to fire only
            // once across both.
            monitor.AccessLostDetected += lost.Add;
            activation.Status = LicenceSessionStatus.TrialExpired;
            await monitor.CheckAsync(default);
            await monitor.CheckAsync(default);
        });

        // After the player returns with access lost, the flow shows the activation screen.
        Assert.Equal(LicenceSessionStatus.TrialExpired, Assert.Single(lost).Status);
        Assert.True(activationShown);
    }

    [Fact]
    public async Task Issuer_WithoutAnAddressRefusesAsUnavailable()
    {
        // With an empty address the issuer has no server, so starting a trial gives
        // ServiceUnavailable and no licence.
        using var issuer = Issuer("");
        Assert.Equal((ActivationReplyStatus.ServiceUnavailable, null), await issuer.StartTrialAsync(Device, default));
    }

    [Fact]
    public async Task Issuer_ReadsTheStandInServersRefusalAsRejected()
    {
        var port = LoopbackServer.FreePort();
        using var stop = new CancellationTokenSource();
        // The licence server project runs in-process on a free loopback port until the token is
        // cancelled; awaiting it afterwards lets it stop before the test ends.
        var server = LicenceServer.Program.RunAsync(port, stop.Token);
        using var issuer = Issuer($"http://127.0.0.1:{port}/");

        // That server refuses the code, which the issuer reads as Rejected with no licence.
        Assert.Equal((ActivationReplyStatus.Rejected, null), await issuer.ActivateAsync(FormOnlyCode, Device, default));

        stop.Cancel();
        await server;
    }

    private LicenceSession Session(ILicenceStateStore store) =>
        new(new SignedLicenceVerifier(_key.ExportSubjectPublicKeyInfoPem()), store, Device);

    /// <summary>
    /// Revision 1 with a paid claim and no transfers used; LastObservedUtc is the issue time.
    /// </summary>
    private SavedLicence PaidLicence() => new()
    {
        Revision = 1,
        LastObservedUtc = _issued,
        SignedLicence = Sign(new { kind = "paid", deviceId = Device, issuedAt = _issued, transfersUsed = 0 })
    };

    private string Sign(object claims)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(claims);
        // Base64Url of the JSON claims, a dot, then Base64Url of the ECDSA SHA-256 signature over
        // those same bytes.
        return Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(_key.SignData(payload, HashAlgorithmName.SHA256));
    }

    private static HttpLicenceIssuer Issuer(string address)
    {
        // The variable is cleared right after construction, so the issuer has to take its address
        // when built, and later tests do not see it.
        Environment.SetEnvironmentVariable("EVVADEX_LICENCE_SERVER", address);
        try { return new HttpLicenceIssuer(); }
        finally { Environment.SetEnvironmentVariable("EVVADEX_LICENCE_SERVER", null); }
    }

    private sealed class FakeStore : ILicenceStateStore
    {
        public SavedLicence? Saved;
        public bool Corrupt, Clash, Unwritable;

        public Task<SavedLicence?> ReadAsync(CancellationToken cancellationToken = default) =>
            Corrupt ? throw new IOException("Licence state requires recovery.") : Task.FromResult(Saved);

        public Task<bool> TryWriteAsync(SavedLicence state, long expectedRevision, CancellationToken cancellationToken = default)
        {
            if (Unwritable) throw new IOException("Licence state could not be protected.");
            // A write succeeds only when the stored revision, 0 if nothing is saved, equals
            // expectedRevision and the new state is exactly one higher; with Clash set every write
            // is refused.
            if (Clash || (Saved?.Revision ?? 0) != expectedRevision || state.Revision != expectedRevision + 1) return Task.FromResult(false);
            Saved = state;
            return Task.FromResult(true);
        }
    }

    private sealed class FakeActivation : ILicenceActivation
    {
        public LicenceSessionStatus Status;

        /// <summary>
        /// CheckAsync reports whatever Status holds at the moment of the call; the other two
        /// members throw, so the flow tests rely on the flow not calling them.
        /// </summary>
        public Task<LicenceSessionResult> CheckAsync(CancellationToken cancellationToken) => Task.FromResult(new LicenceSessionResult(Status));
        public Task<LicenceActivationResult> StartTrialAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<LicenceActivationResult> ActivateAsync(string code, CancellationToken cancellationToken) => throw new NotSupportedException();
    }
}
