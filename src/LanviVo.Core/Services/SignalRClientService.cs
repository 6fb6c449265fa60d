/*
 * Keeps one SignalR hub connection to the server and turns what the hub pushes into messages on
 * the default WeakReferenceMessenger, so subscribers never deal with SignalR directly. StartAsync
 * builds the connection, wires the lifecycle events and hub handlers, then starts it. IsConnected
 * follows the lifecycle events. The user id saved by RegisterUserAsync is shared state: it is sent
 * to the hub after a successful start and again after every reconnect. Reconnects follow a capped
 * backoff, and StopAsync or DisposeAsync end the connection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using LanviVo.Core.Models.Messages;

namespace LanviVo.Core.Services;

/// <summary>
/// SignalR client service for communication with the server.
/// </summary>
public partial class SignalRClientService : ObservableObject, IAsyncDisposable
{
    private readonly ILogger<SignalRClientService> _logger;
    private readonly string _hubUrl;
    private HubConnection? _connection;
    /// <summary>
    /// The last id passed to RegisterUserAsync, or null before the first call. StopAsync and
    /// DisposeAsync do not clear it, so it can be sent again on a later start or reconnect.
    /// </summary>
    private int? _registeredUserId;

    /// <summary>
    /// The generated IsConnected property raises PropertyChanged. It becomes true only after a
    /// successful start or a Reconnected event, and false on Closed, Reconnecting or StopAsync.
    /// </summary>
    [ObservableProperty]
    private bool _isConnected;

    public SignalRClientService(ILogger<SignalRClientService> logger, IConfiguration configuration)
    {
        _logger = logger;
        // The hub address sits beside the API's base address in the settings.
        _hubUrl = configuration["FenmeDor:HubUrl"] ?? "https://api.devicecloud.example/signalr";
    }

    /// <summary>
    /// Starts the SignalR connection with automatic reconnection.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        // Each call builds a fresh connection. The handlers are attached before StartAsync so they
        // are in place before the server can push anything.
        _connection = new HubConnectionBuilder()
            .WithUrl(_hubUrl)
            .WithAutomaticReconnect(new ExponentialBackoffRetryPolicy())
            .Build();

        // Only a final close lands here; a lost connection that automatic reconnect retries
        // raises Reconnecting below.
        _connection.Closed += async (error) =>
        {
            IsConnected = false;
            _logger.LogWarning(error, "SignalR connection closed");
            // The event expects a Task-returning handler. Awaiting a completed task lets the
            // lambda be async without any real asynchronous work.
            await Task.CompletedTask;
        };

        _connection.Reconnecting += async (error) =>
        {
            IsConnected = false;
            _logger.LogWarning(error, "SignalR connection lost, reconnecting");
            await Task.CompletedTask;
        };

        _connection.Reconnected += async (connectionId) =>
        {
            IsConnected = true;
            _logger.LogInformation("SignalR reconnected: {ConnectionId}", connectionId);

            // A reconnect gets a new connection id, so the registration made on the old connection
            // is sent again.
            if (_registeredUserId.HasValue)
            {
                await RegisterUserAsync(_registeredUserId.Value);
            }
        };

        _connection.On<string>("Test", (serialNumber) =>
        {
            _logger.LogInformation("Received device update for serial: {Serial}", serialNumber);
            // The serial number is forwarded as received, without any check, so a null or empty
            // value reaches subscribers too.
            WeakReferenceMessenger.Default.Send(new DeviceUpdateAvailableMessage(serialNumber));
        });

        _connection.On<string>("PurchaseFlowProcessing", (json) =>
        {
            try
            {
                // A JSON null deserializes to null and is dropped with a warning. Malformed JSON
                // throws and lands in the catch, so a bad payload is logged instead of escaping
                // the SignalR callback.
                var payload = JsonConvert.DeserializeObject<PurchaseFlowProcessingPayload>(json);
                if (payload == null)
                {
                    _logger.LogWarning("PurchaseFlowProcessing: could not deserialize payload");
                    return;
                }

                _logger.LogInformation(
                    "Purchase flow processing: order {OrderId}, user {UserId}",
                    payload.OrderId,
                    payload.UserId);
                WeakReferenceMessenger.Default.Send(new PurchaseFlowProcessingMessage(payload));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "PurchaseFlowProcessing handler failed");
            }
        });

        _connection.On<string>("PurchaseFlowCompleted", (json) =>
        {
            try
            {
                var payload = JsonConvert.DeserializeObject<PurchaseFlowCompletedPayload>(json);
                if (payload == null)
                {
                    _logger.LogWarning("PurchaseFlowCompleted: could not deserialize payload");
                    return;
                }

                _logger.LogInformation(
                    "Purchase flow completed: order {OrderId}, user {UserId}, programs {Count}",
                    payload.OrderId,
                    payload.UserId,
                    payload.ProgramIds?.Length ?? 0);
                WeakReferenceMessenger.Default.Send(new PurchaseFlowCompletedMessage(payload));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "PurchaseFlowCompleted handler failed");
            }
        });

        // Backward compatibility for older server builds.
        _connection.On<string>("PurchaseCompleted", (json) =>
        {
            try
            {
                var legacyPayload = JsonConvert.DeserializeObject<PurchaseLegacyCompletedPayload>(json);
                // The pattern needs a non-null array with at least one element. For example, ids
                // [5, 9] send two PurchaseCompletedMessage instances, one per id, while a missing
                // or empty array sends nothing.
                if (legacyPayload?.ProgramIds is { Length: > 0 } legacyProgramIds)
                {
                    foreach (var programId in legacyProgramIds)
                    {
                        WeakReferenceMessenger.Default.Send(new PurchaseCompletedMessage(programId));
                    }
                }
                else
                {
                    _logger.LogDebug("PurchaseCompleted legacy payload had no programIds array");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "PurchaseCompleted legacy deserialize failed");
            }
        });

        try
        {
            // A failed initial start is logged, not rethrown, and IsConnected stays false.
            // Automatic reconnect only covers connections lost after a successful start, so only
            // another StartAsync call retries here.
            await _connection.StartAsync(ct);
            IsConnected = true;
            _logger.LogInformation("SignalR connected");
            if (_registeredUserId.HasValue)
            {
                await RegisterUserAsync(_registeredUserId.Value);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start SignalR connection");
        }
    }

    /// <summary>
    /// Registers the user account with SignalR so notifications scoped by user id can be received.
    /// </summary>
    public async Task RegisterUserAsync(int userId)
    {
        // The id is stored before the state check so a call made while disconnected is sent once the
        // first connection is up, and again by the Reconnected handler, instead of being lost.
        _registeredUserId = userId;
        // A null connection, before StartAsync or after DisposeAsync, counts as not connected, so
        // the id is only stored.
        if (_connection?.State != HubConnectionState.Connected)
        {
            return;
        }

        try
        {
            await _connection.InvokeAsync("RegisterUser", userId);
            _logger.LogInformation("Registered user {UserId} with SignalR hub", userId);
        }
        catch (HubException ex) when (ex.Message.Contains("Method does not exist", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogDebug("SignalR hub does not implement RegisterUser; user {UserId} notifications will not be received", userId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to register user {UserId} with SignalR hub", userId);
        }
    }

    /// <summary>
    /// Stops the SignalR connection.
    /// </summary>
    public async Task StopAsync()
    {
        // Does nothing before StartAsync or after DisposeAsync.
        if (_connection != null)
        {
            await _connection.StopAsync();
            IsConnected = false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_connection != null)
        {
            await _connection.DisposeAsync();
            // Once the field is null, later StopAsync calls do nothing. RegisterUserAsync calls
            // only record the id.
            _connection = null;
        }
    }

    private sealed class ExponentialBackoffRetryPolicy : IRetryPolicy
    {
        private static readonly TimeSpan[] RetryDelays =
        [
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(4),
            TimeSpan.FromSeconds(8),
            TimeSpan.FromSeconds(16),
            TimeSpan.FromSeconds(30)
        ];

        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            // The index is capped at the last slot, so the delays run 1, 2, 4, 8, 16 seconds and
            // then stay at 30. For example, PreviousRetryCount 2 gives 4 seconds, and 9 gives 30.
            // A non-null delay is always returned, so the client never stops retrying on its own.
            var index = Math.Min(retryContext.PreviousRetryCount, RetryDelays.Length - 1);
            return RetryDelays[index];
        }
    }
}
