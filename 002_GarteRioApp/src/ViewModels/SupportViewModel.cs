/*
 * View model for a support screen that lists the user's tickets, shows the messages of the
 * selected ticket, and lets the user open, reply to, attach logs to and close tickets through
 * SupportApiService. Each command sets IsBusy, calls the API, then reloads messages and tickets.
 * LoadTicketsAsync rebuilds Tickets and selects the ticket again by Id, and each change of
 * SelectedTicket starts a message load through OnSelectedTicketChanged. A five-minute timer
 * repeats the same reloads. Every API failure goes to ErrorText instead of being thrown, and
 * Dispose cancels the shared token used by all requests.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using GarteRio.App.Models;
using GarteRio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteRio.App.ViewModels;

public sealed partial class SupportViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// One token source is passed to every API call, so cancelling it in Dispose ends all
    /// outstanding requests at once.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly SupportApiService _api;
    /// <summary>
    /// Read only when SendLogsAsync runs; a null or whitespace result is reported in ErrorText and
    /// nothing is uploaded.
    /// </summary>
    private readonly Func<string> _logsProvider;
    private DispatcherTimer _refreshTimer;

    public SupportViewModel(SupportApiService api, Func<string> logsProvider)
    {
        _api = api;
        _logsProvider = logsProvider;
        // Fire-and-forget start; LoadTicketsAsync catches its own exceptions, so a failed first
        // load appears in ErrorText.
        _ = LoadTicketsAsync();
        StartRefreshTimer();
    }

    [ObservableProperty] private ObservableCollection<SupportTicketItem> _tickets = [];
    [ObservableProperty] private ObservableCollection<SupportMessageItem> _messages = [];
    [ObservableProperty] private SupportTicketItem? _selectedTicket;
    [ObservableProperty] private bool _isCreating;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorText;
    [ObservableProperty] private string _replyText = string.Empty;
    [ObservableProperty] private string _newSubject = string.Empty;
    [ObservableProperty] private string _newBody = string.Empty;
    [ObservableProperty] private bool _showLogRequestHint;
    [ObservableProperty] private bool _hasSelectedTicket;
    [ObservableProperty] private bool _showEmptyHint = true;

    /// <summary>
    /// These are re-evaluated only when the On...Changed hooks below call NotifyCanExecuteChanged,
    /// so any new input to them needs such a hook.
    /// </summary>
    public bool CanSendReply => !IsBusy && !string.IsNullOrWhiteSpace(ReplyText) && SelectedTicket != null && !IsCreating;
    public bool CanCreateTicket => !IsBusy && !string.IsNullOrWhiteSpace(NewSubject) && !string.IsNullOrWhiteSpace(NewBody);

    /// <summary>
    /// Keeps the panes exclusive: IsCreating false with no selection gives HasSelectedTicket false
    /// and ShowEmptyHint true; IsCreating true hides both.
    /// </summary>
    private void UpdateVisibility()
    {
        HasSelectedTicket = SelectedTicket != null && !IsCreating;
        ShowEmptyHint = !IsCreating && SelectedTicket == null;
    }

    [RelayCommand]
    private void BeginCreate()
    {
        // If a ticket was selected, clearing it runs OnSelectedTicketChanged(null); setting
        // IsCreating then runs UpdateVisibility through its hook.
        SelectedTicket = null;
        IsCreating = true;
        ErrorText = null;
        NewSubject = string.Empty;
        NewBody = string.Empty;
        Messages.Clear();
        ShowLogRequestHint = false;
    }

    [RelayCommand]
    private void CancelCreate()
    {
        IsCreating = false;
        // The hook only fires when the value changes, so this call also refreshes the panes when
        // IsCreating was already false.
        UpdateVisibility();
    }

    [RelayCommand(CanExecute = nameof(CanCreateTicket))]
    private async Task CreateTicketAsync()
    {
        try
        {
            IsBusy = true;
            ErrorText = null;
            var ticket = await _api.CreateTicketAsync(new Models.CreateSupportTicketRequest
            {
                Subject = NewSubject.Trim(),
                Body = NewBody.Trim()
            }, _cts.Token);
            // Create mode ends before the reload, so the selection made afterwards shows the
            // detail pane and not the form.
            IsCreating = false;
            NewSubject = string.Empty;
            NewBody = string.Empty;
            await LoadTicketsAsync();
            // LoadTicketsAsync runs first so the list holds the new ticket, and the selection is
            // that item in Tickets (the create response only if the reload failed).
            SelectedTicket = Tickets.FirstOrDefault(t => t.Id == ticket.Id) ?? MapTicket(ticket);
        }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSendReply))]
    private async Task SendReplyAsync()
    {
        // The command can still be run directly, so the CanExecute rule is checked again here.
        if (SelectedTicket == null) return;
        try
        {
            IsBusy = true;
            ErrorText = null;
            await _api.ReplyAsync(SelectedTicket.Id, new Models.ReplySupportRequest { Body = ReplyText.Trim() }, _cts.Token);
            // Cleared only after the server accepts the reply, so a failed send keeps the typed
            // text for another try.
            ReplyText = string.Empty;
            await LoadMessagesAsync(SelectedTicket.Id);
            await LoadTicketsAsync();
        }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SendLogsAsync()
    {
        if (SelectedTicket == null) return;
        try
        {
            IsBusy = true;
            ErrorText = null;
            var logs = _logsProvider();
            if (string.IsNullOrWhiteSpace(logs))
            {
                ErrorText = "Ingen logginformation är tillgänglig ännu.";
                // This early return still runs the finally block, so IsBusy is reset.
                return;
            }
            await _api.SendLogsAsync(SelectedTicket.Id, logs, _cts.Token);
            // Hidden right after a successful upload.
            ShowLogRequestHint = false;
            await LoadMessagesAsync(SelectedTicket.Id);
            await LoadTicketsAsync();
        }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CloseTicketAsync()
    {
        if (SelectedTicket == null) return;
        try
        {
            IsBusy = true;
            ErrorText = null;
            await _api.CloseTicketAsync(SelectedTicket.Id, _cts.Token);
            await LoadTicketsAsync();
            // LoadTicketsAsync has already selected the reloaded ticket by id, so this keeps that
            // item, or null if the ticket is no longer listed.
            SelectedTicket = Tickets.FirstOrDefault(t => t.Id == SelectedTicket?.Id);
        }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Fetches the message list and replaces Messages as a whole, but only while the same ticket is
    /// still selected.
    /// </summary>
    private async Task LoadMessagesAsync(Guid id)
    {
        try
        {
            var dtos = await _api.GetMessagesAsync(id, _cts.Token);
            // A reply for a ticket that is no longer selected is dropped.
            if (SelectedTicket?.Id != id) return;
            Messages = [.. dtos.Select(d => new SupportMessageItem
            {
                IsFromAdmin = d.IsFromAdmin,
                Body = d.Body,
                HasLogs = d.HasLogs,
                CreatedAtUtc = d.CreatedAtUtc
            })];
        }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
        }
    }

    partial void OnSelectedTicketChanged(SupportTicketItem? v)
    {
        // The log request hint follows the ticket's LogRequested flag.
        ShowLogRequestHint = v?.LogRequested == true;
        SendReplyCommand.NotifyCanExecuteChanged();
        // Picking a ticket leaves create mode.
        if (v != null) IsCreating = false;
        UpdateVisibility();
        // This runs fire-and-forget. If the selection changes quickly, an earlier reply that arrives
        // after a later one is dropped by LoadMessagesAsync.
        if (v != null) _ = LoadMessagesAsync(v.Id);
        else Messages.Clear();
    }

    /// <summary>
    /// These hooks keep command availability and pane visibility in step with the properties that
    /// CanSendReply, CanCreateTicket and UpdateVisibility read.
    /// </summary>
    partial void OnIsCreatingChanged(bool v) { SendReplyCommand.NotifyCanExecuteChanged(); UpdateVisibility(); }
    partial void OnIsBusyChanged(bool v) { SendReplyCommand.NotifyCanExecuteChanged(); CreateTicketCommand.NotifyCanExecuteChanged(); }
    partial void OnReplyTextChanged(string v) => SendReplyCommand.NotifyCanExecuteChanged();
    partial void OnNewSubjectChanged(string v) => CreateTicketCommand.NotifyCanExecuteChanged();
    partial void OnNewBodyChanged(string v) => CreateTicketCommand.NotifyCanExecuteChanged();

    [RelayCommand]
    private async Task LoadTicketsAsync()
    {
        try
        {
            var dtos = await _api.ListTicketsAsync(_cts.Token);
            // The Id is taken before Tickets is replaced, so the selection can be restored; a
            // ticket missing from the new list leaves SelectedTicket null.
            var currentId = SelectedTicket?.Id;
            Tickets = [.. dtos.Select(MapTicket)];
            if (currentId.HasValue)
                SelectedTicket = Tickets.FirstOrDefault(t => t.Id == currentId);
        }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
        }
    }

    private async void OnRefreshTimerTick(object? s, EventArgs e)
    {
        // The tick is skipped while a command holds IsBusy, so it does not reload in the middle of
        // that command's own reloads.
        if (IsBusy) return;
        await LoadTicketsAsync();
        if (SelectedTicket != null) await LoadMessagesAsync(SelectedTicket.Id);
    }

    private static SupportTicketItem MapTicket(Models.AlsatroSupportTicketDto d) => new()
    {
        Id = d.Id, Subject = d.Subject, Status = d.Status,
        StatusLabel = GetStatusLabel(d.Status),
        UserUnread = d.UserUnread, LogRequested = d.LogRequested, UpdatedAtUtc = d.UpdatedAtUtc
    };

    /// <summary>
    /// Matching ignores case; an unknown status is shown as given, for example "Archived" stays
    /// "Archived".
    /// </summary>
    private static string GetStatusLabel(string status) => status.ToLowerInvariant() switch
    {
        "open" => "Öppet", "pending" => "Väntat", "closed" => "Stängt", _ => status
    };

    private void StartRefreshTimer()
    {
        // A DispatcherTimer raises Tick on the dispatcher it was created on, so the handler can
        // update bound collections directly.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _refreshTimer.Tick += OnRefreshTimerTick;
        _refreshTimer.Start();
    }

    public void Dispose()
    {
        // The timer is stopped before the token source is disposed, so no later tick starts a
        // request with a disposed token.
        _refreshTimer?.Stop();
        _cts.Cancel();
        _cts.Dispose();
    }
}
