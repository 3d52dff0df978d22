/*
 * Drives a subtitle translation panel. It receives the selected subtitle through a filtered
 * event-aggregator message and resolves the original source subtitle, the target language and the
 * box type. It then reuses a known translation, downloads one, or streams a new translation line
 * by line into a cloned cue list. Streamed lines are parsed in the stream callback and handed to
 * the UI dispatcher, where they update progress text, overwrite or append cues, and finally build
 * the translated subtitle item. A version counter ties every async continuation to the run that
 * started it, so results from cancelled or replaced runs are dropped. Confirming publishes the
 * translated item and its cues to the content view model and the subtitle list, while a HUD with
 * its own version counter shows short-lived status messages.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels;

/// <summary>
/// Holds one panel's translation state; the static accessor below hands out the most recently
/// constructed instance.
/// </summary>
internal class SubtitleTranslateViewModel : BindableBase
{
    /// <summary>
    /// Set by both GetOrCreate and the constructor under ActiveLock, so it always refers to the
    /// latest instance built.
    /// </summary>
    private static SubtitleTranslateViewModel? _activeInstance;
    private static readonly object ActiveLock = new();

    /// <summary>
    /// Language pairs: Key is the language name matched against To, and Value is the code sent to
    /// the translation service as the target.
    /// </summary>
    public List<KeyValuePair<string, string>> Country { get; set; } = App.GlobalVariable.SettingConstant.Country;
    /// <summary>
    /// Guards _openedForSid and the in-flight sid/target pair; the same lock serves both the
    /// duplicate-open check and the duplicate-request check.
    /// </summary>
    private readonly object _prepareLock = new();
    /// <summary>
    /// Untranslated cues kept as an untouched copy; every new streamed run restarts Content from a
    /// fresh clone of it.
    /// </summary>
    private List<SrtModel> _originalContent = new();
    private readonly IEventAggregator _eventAggregator;
    private readonly IDialogService _dialog;
    /// <summary>
    /// Sid the panel was last prepared for; 0 means none, and it is reset to 0 on unload so the
    /// same subtitle can be prepared again.
    /// </summary>
    private int _openedForSid = 0;
    /// <summary>
    /// Version of the run that must release the global translate gate in TranslateAsync's finally
    /// block.
    /// </summary>
    private int _lockOwnerVersion = 0;
    /// <summary>
    /// Sid and target key of the streamed request currently in progress, compared against new
    /// requests to drop duplicates.
    /// </summary>
    private int _inFlightSourceSid = 0;
    private string? _inFlightTarget;
    private CancellationTokenSource? _translationCts;
    /// <summary>
    /// Incremented for every run; callbacks compare their captured version with it and stop once a
    /// newer run has started.
    /// </summary>
    private int _translationVersion = 0;
    /// <summary>
    /// Result of the latest successful or reused translation, consumed by
    /// ConfirmTranslatedSubtitle; both result fields are reset to null when a new source is
    /// prepared or a new stream starts.
    /// </summary>
    private SubtitleItemModel? _translatedItem;
    private string? _translatedContentText;
    private SubtitleItemModel? _sourceItem;
    private int _latestTranslatedIndex = -1;
    /// <summary>
    /// True when the opened subtitle is itself a translation, in which case sid, language and
    /// source item come from its org_subtitle.
    /// </summary>
    private bool _alreadyTranslated;
    private int _sourceSid;
    private string? _sourceLang;
    private int _progressTotal;
    private int _progressDoneCount;
    /// <summary>
    /// Completion flags: _gotDone is set only on success, _streamFinished on success or failure,
    /// _didApplyCues once cue text has reached Content, and _pendingDone holds the Done event until
    /// the stream returns.
    /// </summary>
    private bool _gotDone;
    private bool _streamFinished;
    private bool _didApplyCues;
    private SrtTranslateEvent? _pendingDone;

    /// <summary>
    /// Returns the shared instance and constructs one only when none exists yet.
    /// </summary>
    public static SubtitleTranslateViewModel GetOrCreate(IEventAggregator eventAggregator, IDialogService dialog)
    {
        lock (ActiveLock)
        {
            return _activeInstance ?? (_activeInstance = new SubtitleTranslateViewModel(eventAggregator, dialog));
        }
    }

    public SubtitleTranslateViewModel(IEventAggregator eventAggregator, IDialogService dialog)
    {
        _eventAggregator = eventAggregator;
        _dialog = dialog;
        // Only messages keyed to this view model reach OnMessageReceived.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, filter: msg => msg.Key.Equals(PrismManager.SubtitleTranslateViewModel));
        lock (ActiveLock)
        {
            _activeInstance = this;
        }
        // On unload the running translation is cancelled and _openedForSid reset, so reopening the
        // same subtitle prepares it again.
        UnloadedCommand = new DelegateCommand<object>(_ =>
        {
            CancelTranslation();
            lock (_prepareLock)
            {
                _openedForSid = 0;
            }
        });

        // Every path cancels the running translation first. "Return" navigates back at once; any
        // other parameter does nothing while OK is disabled, and when OK is enabled it confirms
        // the translated subtitle if one exists and then navigates back.
        SubtitleFunctionSwitchCommand = new DelegateCommand<object>((p) =>
        {
            CancelTranslation();
            if (p.Equals("Return"))
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new() { { "SubtitleSwitch", PrismManager.SubtitleControlView } }));
                return;
            }

            if (!IsOkEnabled)
            {
                return;
            }

            if (_translatedItem != null && !string.IsNullOrWhiteSpace(_translatedContentText) && Content?.Count > 0)
            {
                ConfirmTranslatedSubtitle();
            }
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new() { { "SubtitleSwitch", PrismManager.SubtitleControlView } }));
        });

        // Reacts to the language combo box; the rules helper decides from IsSelecting, the current
        // target and the picked key whether a translation starts.
        SubtitleTranslateCommand = new DelegateCommand<object>(p =>
        {
            if (p is SelectionChangedEventArgs args && args.AddedItems.Count > 0 && args.AddedItems[0] is KeyValuePair<string, string> item)
            {
                if (SubtitleTranslateRules.ShouldTranslateOnLanguagePicked(IsSelecting, To, item.Key))
                {
                    IsSelecting = false;
                    To = item.Key;
                    ScheduleTranslation();
                }
            }
        });
        CancelTranslateCommand = new DelegateCommand(() =>
        {
            CancelTranslation();
        });
    }

    /// <summary>
    /// Accepts only messages that carry a SubtitlePropertyModel. BoxType may arrive as an int or as
    /// any value whose text parses as one; otherwise it keeps its previous value.
    /// </summary>
    private void OnMessageReceived(KeyDictionary message)
    {
        if (message.Value is not null)
        {
            if (message.Value.GetValueOrDefault("SubtitleProperty") is SubtitlePropertyModel subtitleProperty)
            {
                SubtitleProperty = subtitleProperty;
                if (message.Value.GetValueOrDefault("BoxType") is int boxType)
                {
                    BoxType = boxType;
                }
                else if (message.Value.GetValueOrDefault("BoxType") is not null && int.TryParse($"{message.Value.GetValueOrDefault("BoxType")}", out int t))
                {
                    BoxType = t;
                }
                PrepareSourceAndMaybeTranslate(subtitleProperty);
            }
        }
    }

    /// <summary>
    /// Prepares the panel for a newly selected subtitle by resolving the true source, the target
    /// language and the cue list. It then enables OK, loads a reusable translation, or schedules an
    /// automatic translation.
    /// </summary>
    private void PrepareSourceAndMaybeTranslate(SubtitlePropertyModel subtitleProperty)
    {
        var item = subtitleProperty.Item;
        if (item == null)
        {
            ShowHud(false, "No subtitle selected.");
            IsOkEnabled = false;
            return;
        }

        lock (_prepareLock)
        {
            // Non-positive sids never count as already opened, so such items are prepared again on
            // every message.
            if (item.sid > 0 && item.sid == _openedForSid)
            {
                return;
            }
            _openedForSid = item.sid;
        }

        HideHud();
        _translatedItem = null;
        _translatedContentText = null;
        var orgPath = item.org_subtitle?.file_path;
        var orgLang = item.org_subtitle?.language;
        // Any one of the three signals marks the opened subtitle as a translation.
        _alreadyTranslated = SubtitleTranslateRules.IsTranslatedSubtitle(orgPath, orgLang)
            || subtitleProperty.IsTranslated
            || item.IsFromTranslation;
        _sourceSid = SubtitleTranslateRules.ResolveSourceSid(item.sid, item.org_subtitle?.sid ?? 0, _alreadyTranslated);
        _sourceLang = SubtitleTranslateRules.ResolveSourceLang(item.lang, item.org_subtitle?.lang, _alreadyTranslated);
        SourceLanguageName = SubtitleTranslateRules.ResolveSourceLanguageName(item.language, orgLang, _alreadyTranslated) ?? string.Empty;

        if (_alreadyTranslated && item.org_subtitle != null)
        {
            _sourceItem = item.org_subtitle;
        }
        else
        {
            _sourceItem = item;
        }

        // The default target is the configured subtitle language entry picked by
        // CountryIndexSubtitle; it is also used when the rules return null.
        var defaultKey = App.GlobalVariable.SettingConstant.Country[App.GlobalVariable.SettingConstant.CountryIndexSubtitle].Key;
        To = SubtitleTranslateRules.ResolveInitialTargetLanguage(_alreadyTranslated, item.language, defaultKey) ?? defaultKey;

        // Prefers cues already parsed on the property. Otherwise it parses ContentText, first
        // storing an empty string on the property when that text is null.
        var contentList = subtitleProperty.Content?.Count > 0
            ? subtitleProperty.Content
            : SubtitleOperation.ParseSrt(subtitleProperty.ContentText ?? (subtitleProperty.ContentText = string.Empty));
        // Two independent copies: _originalContent stays untouched while Content receives streamed
        // edits.
        _originalContent = CloneSrtList(contentList);
        Content = CloneSrtList(_originalContent);

        // OK stays disabled only while an automatic translation is expected.
        var shouldAutoTranslate = SubtitleTranslateRules.ShouldAutoTranslateOnOpen(SourceLanguageName, To, _sourceSid, _alreadyTranslated);
        IsOkEnabled = !shouldAutoTranslate;
        // A translated subtitle already in the target's language group needs no work, so OK is
        // enabled and no lookup is made.
        if (_alreadyTranslated && SubtitleTranslateRules.IsSameLanguageGroup(item.language, To))
        {
            IsOkEnabled = true;
            return;
        }

        var target = ResolveTargetCountry(To);
        // Looks for an already known translation of the same source before translating. The sid
        // falls back to the item's own sid, the file name to the item's, and the target key to To
        // when no language entry matched.
        var existing = SubtitleTranslateRules.FindReusableTranslation(
            VideoSubtitleLstViewModel.GetKnownSubtitlesSnapshot(),
            _sourceSid > 0 ? _sourceSid : item.sid,
            _sourceItem?.file_name ?? item.file_name,
            string.IsNullOrWhiteSpace(target.Key) ? To : target.Key,
            target.Value);
        if (existing != null)
        {
            IsOkEnabled = true;
            // Not awaited: loading continues asynchronously after this method returns.
            _ = ApplyExistingTranslationAsync(existing, target);
            return;
        }

        if (shouldAutoTranslate)
        {
            ScheduleTranslation();
        }
    }

    /// <summary>
    /// Writes the translated item, its SRT text and the current cues onto SubtitleProperty and
    /// publishes them to the content view and the subtitle list. It does nothing unless the item,
    /// the text and Content are all present.
    /// </summary>
    private void ConfirmTranslatedSubtitle()
    {
        if (_translatedItem == null || _translatedContentText == null || Content == null)
        {
            return;
        }

        AttachOriginalSubtitle(_translatedItem);
        _translatedItem.Type = SubtitleType.Subtitle;
        // Items without a language name take the current target.
        if (string.IsNullOrWhiteSpace(_translatedItem.language))
        {
            _translatedItem.language = To;
        }
        if (SubtitleProperty != null)
        {
            SubtitleProperty.Item = _translatedItem;
            SubtitleProperty.ContentText = _translatedContentText;
            SubtitleProperty.Content = Content;
            SubtitleProperty.IsTranslated = true;
        }
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new()
        {
            { "Item", _translatedItem },
            { "ContentText", _translatedContentText },
            { "Content", Content }
        }));
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoSubtitleLstViewModel, new()
        {
            { "TranslatedSubtitle", _translatedItem }
        }));
    }

    /// <summary>
    /// Links a translated item to the untranslated original. It reuses the current item's
    /// org_subtitle when present, otherwise it copies sid, lang, language, path and name from the
    /// current item into a new model. The link also becomes _sourceItem for later runs.
    /// </summary>
    private void AttachOriginalSubtitle(SubtitleItemModel translated)
    {
        var source = SubtitleProperty?.Item;
        if (source == null)
        {
            return;
        }
        translated.org_subtitle = source.org_subtitle ?? new SubtitleItemModel
        {
            sid = source.sid,
            lang = source.lang,
            language = source.language,
            file_path = source.file_path,
            file_name = source.file_name
        };
        _sourceItem = translated.org_subtitle;
    }

    /// <summary>
    /// Matches a language name exactly, ignoring case, or by language group. When nothing matches,
    /// the default pair has a null Key and Value, which callers treat as unavailable.
    /// </summary>
    private KeyValuePair<string, string> ResolveTargetCountry(string languageName)
    {
        return Country.FirstOrDefault(x => x.Key.Equals(languageName, StringComparison.OrdinalIgnoreCase)
            || SubtitleTranslateRules.IsSameLanguageGroup(x.Key, languageName));
    }

    /// <summary>
    /// Shows a translation found among the known subtitles by downloading its text from file_path,
    /// without streaming.
    /// </summary>
    private async Task ApplyExistingTranslationAsync(SubtitleItemModel existing, KeyValuePair<string, string> target, CancellationToken cancellationToken = default)
    {
        AttachOriginalSubtitle(existing);
        existing.Type = SubtitleType.Subtitle;
        // A missing language code is filled from the target pair.
        if (string.IsNullOrWhiteSpace(existing.lang) && !string.IsNullOrWhiteSpace(target.Value))
        {
            existing.lang = target.Value;
        }
        if (string.IsNullOrWhiteSpace(existing.file_path))
        {
            ShowHud(false, "Existing translation is unavailable.");
            IsOkEnabled = false;
            return;
        }

        // Starting this load cancels any running stream and takes a new version, so callbacks of
        // the older run stop applying.
        CancelTranslation();
        _translationCts?.Dispose();
        // Linked to the caller's token so either side can cancel it; with the default token, only
        // CancelTranslation can.
        _translationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var version = ++_translationVersion;
        try
        {
            IsTranslating = true;
            ProgressText = "Loading translation...";
            var content = await MbpInterface.SubtitleTranslateContentAsync(existing.file_path, _translationCts.Token);
            // A newer run started during the download, so this one must not overwrite its state.
            if (version != _translationVersion)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(content))
            {
                ShowHud(false, "Existing translation is unavailable.");
                IsOkEnabled = false;
                return;
            }

            var parsed = SubtitleOperation.ParseSrt(content);
            _translatedItem = existing;
            _translatedContentText = content;
            Content = parsed;
            IsOkEnabled = true;
            HideHud();
            // The sid passed to RememberTranslation is the resolved source sid, else the
            // original's sid, else 0.
            SubtitleTranslateRules.RememberTranslation(_sourceSid > 0 ? _sourceSid : existing.org_subtitle?.sid ?? 0, target.Key, existing);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ShowHud(false, "Existing translation is unavailable.");
            IsOkEnabled = false;
            AppLogger.Exception(ex, "加载已有译文失败", "SubtitleTranslate");
        }
        finally
        {
            // Only the current run resets the busy state; otherwise a newer run owns it.
            if (version == _translationVersion)
            {
                IsTranslating = false;
                ProgressText = string.Empty;
            }
        }
    }

    /// <summary>
    /// Any exception from Cancel is swallowed, so cancelling never throws to the caller.
    /// </summary>
    private void CancelTranslation()
    {
        try
        {
            _translationCts?.Cancel();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Checks the VIP gate, then queues TranslateAsync at Background priority on the UI dispatcher.
    /// Without an application dispatcher it starts TranslateAsync directly.
    /// </summary>
    private void ScheduleTranslation()
    {
        if (TryBlockNonVipTranslation())
        {
            return;
        }
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            _ = TranslateAsync();
            return;
        }
        dispatcher.BeginInvoke(new Action(() => _ = TranslateAsync()), DispatcherPriority.Background);
    }

    /// <summary>
    /// When the rules forbid translation, shows a notes dialog and returns true; answering Yes
    /// opens the VIP page through the authenticated browser helper.
    /// </summary>
    private bool TryBlockNonVipTranslation()
    {
        if (!SubtitleTranslateRules.ShouldBlockTranslate())
        {
            return false;
        }
        _dialog.ShowDialog(PrismManager.NotesView, new DialogParameters
        {
            { "title", "Notes" },
            { "message", "Translation is only for VIP users" }
        }, arg =>
        {
            if (arg.Result == ButtonResult.Yes)
            {
                BrowserAuthHelper.OpenAuthenticated(_dialog, App.GlobalVariable.ServerVariable.url_vip);
            }
        });
        return true;
    }

    /// <summary>
    /// Runs one streamed translation. It resolves the source, sid, language codes and target, and
    /// reuses a known translation when possible. Otherwise it claims the global gate, resets
    /// progress and cues from the original, and streams lines that are parsed and applied on the UI
    /// thread. After the stream returns, a stored Done event is finished; a stream that ended
    /// without Done or a failure is reported as failed.
    /// </summary>
    private async Task TranslateAsync()
    {
        // Falls back to the property's item when no source was prepared, taking its original when
        // the item is a translation.
        var source = _sourceItem ?? SubtitleProperty?.Item;
        if (_sourceItem == null && source != null)
        {
            source = _alreadyTranslated && source.org_subtitle != null ? source.org_subtitle : source;
            _sourceItem = source;
        }
        if (source == null)
        {
            return;
        }

        if (TryBlockNonVipTranslation())
        {
            return;
        }

        // A translated item never serves as the source; its original is used instead and that
        // language name is shown.
        if (source.IsFromTranslation && source.org_subtitle != null)
        {
            source = source.org_subtitle;
            _sourceItem = source;
            SourceLanguageName = source.language ?? string.Empty;
        }

        // The prepared sid and language code take precedence over the item's own values.
        var sourceSid = _sourceSid > 0 ? _sourceSid : source.sid;
        var sourceLang = !string.IsNullOrWhiteSpace(_sourceLang) ? _sourceLang : source.lang;

        var target = ResolveTargetCountry(To);
        if (string.IsNullOrWhiteSpace(target.Value))
        {
            ShowHud(false, "Translation language is unavailable.");
            IsOkEnabled = false;
            return;
        }
        // Only positive sids with box type 1 or 2 go to the online service; anything else stops
        // here with OK disabled.
        if (sourceSid <= 0 || (BoxType != 1 && BoxType != 2))
        {
            ShowHud(false, "This subtitle cannot be translated online.");
            IsOkEnabled = false;
            return;
        }

        var existing = SubtitleTranslateRules.FindReusableTranslation(
            VideoSubtitleLstViewModel.GetKnownSubtitlesSnapshot(),
            sourceSid,
            source.file_name,
            target.Key,
            target.Value);
        if (existing != null)
        {
            await ApplyExistingTranslationAsync(existing, target);
            return;
        }

        bool alreadyRunning;
        // A request with the same sid and the same language group while translating is a duplicate
        // and is dropped. Otherwise the in-flight pair is replaced, and whether a run was already
        // active is recorded.
        lock (_prepareLock)
        {
            if (IsTranslating && _inFlightSourceSid == sourceSid && SubtitleTranslateRules.IsSameLanguageGroup(_inFlightTarget, target.Key))
            {
                AppLogger.Info($"跳过重复翻译请求 sid={sourceSid} to={target.Key}", "SubtitleTranslate");
                return;
            }
            alreadyRunning = IsTranslating;
            _inFlightSourceSid = sourceSid;
            _inFlightTarget = target.Key;
        }

        // The previous stream is cancelled before the new token source replaces it, and the
        // version bump turns its pending callbacks into no-ops.
        CancelTranslation();
        _translationCts?.Dispose();
        _translationCts = new CancellationTokenSource();
        var cancellationToken = _translationCts.Token;
        var version = ++_translationVersion;

        // When the gate is busy but this instance had a run active, the new run proceeds because
        // it replaces that run; a busy gate with no local run skips the request.
        var acquired = SubtitleTranslateRules.TryBeginTranslate();
        if (!acquired && !alreadyRunning)
        {
            AppLogger.Info($"跳过重复翻译请求 sid={sourceSid} to={target.Key}", "SubtitleTranslate");
            return;
        }
        acquired = true;

        // This run now owns the gate release; a replaced run sees a different _lockOwnerVersion in
        // its finally block and leaves the gate alone.
        _lockOwnerVersion = version;
        HideHud();
        IsOkEnabled = false;
        _translatedItem = null;
        _translatedContentText = null;
        _gotDone = false;
        _streamFinished = false;
        _didApplyCues = false;
        _pendingDone = null;
        _progressDoneCount = 0;
        // The progress total starts at the original cue count and may be replaced by the total
        // from a Meta or Done event.
        _progressTotal = _originalContent.Count;
        // Cues restart from the untranslated copy so partial text from an earlier run does not
        // remain.
        Content = CloneSrtList(_originalContent);
        UpdateProgressText();
        IsTranslating = true;
        try
        {
            // The source code comes from the source lang. If that is blank, the language name is
            // mapped through Country to its code, falling back to the name itself, and the result
            // is normalized again.
            var from = NormalizeLangCode(sourceLang);
            if (string.IsNullOrWhiteSpace(from) && !string.IsNullOrWhiteSpace(source.language))
            {
                from = Country
                    .FirstOrDefault(x => x.Key.Equals(source.language, StringComparison.OrdinalIgnoreCase) || SubtitleTranslateRules.IsSameLanguageGroup(x.Key, source.language))
                    .Value ?? source.language;
            }
            from = NormalizeLangCode(from);
            if (string.IsNullOrWhiteSpace(from))
            {
                ShowHud(false, "No source language.");
                return;
            }
            // Captured once so stream callbacks that arrive off the UI thread can be handed to it.
            var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            await MbpInterface.StreamSubtitleTranslateAsync(
                BoxType,
                sourceSid,
                from,
                NormalizeLangCode(target.Value),
                target.Key,
                line =>
                {
                    // Lines from a replaced run are discarded before parsing, and lines that do
                    // not parse are ignored.
                    if (version != _translationVersion)
                    {
                        return;
                    }
                    var parsed = SrtTranslateStreamParser.ParseLine(line);
                    if (parsed == null)
                    {
                        return;
                    }
                    // Invoke is synchronous, so each event is handled on the UI thread before the
                    // line callback returns.
                    RunOnUi(dispatcher, () => HandleTranslateEvent(parsed, version));
                },
                cancellationToken);
            if (version != _translationVersion || cancellationToken.IsCancellationRequested)
            {
                return;
            }
            // The Done event is finished only after the stream returns, so every cue event has
            // been applied before the result is built.
            if (_pendingDone != null)
            {
                await FinishTranslationAsync(_pendingDone, target, version, cancellationToken);
                return;
            }

            // A stream that ended with neither a Done event nor a failure counts as failed.
            if (!_gotDone && !_streamFinished)
            {
                RunOnUi(dispatcher, () => HandleFailed("Translate failed", version));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors are reported only for the current run and only when it has neither succeeded
            // nor already failed; an empty exception message is replaced by a network hint.
            if (version == _translationVersion && !_gotDone && !_streamFinished)
            {
                var message = string.IsNullOrWhiteSpace(ex.Message) ? "Translation failed. Please check the network and retry." : ex.Message;
                RunOnUi(Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher, () => HandleFailed(message, version));
                AppLogger.Exception(ex, "字幕翻译失败，已保留当前译文", "SubtitleTranslate");
            }
        }
        finally
        {
            // Only the gate owner releases the gate, and it clears IsTranslating only while still
            // current. A run replaced by a newer streamed run leaves both to its successor.
            if (version == _lockOwnerVersion)
            {
                if (version == _translationVersion)
                {
                    RunOnUi(Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher, () => IsTranslating = false);
                }
                if (acquired)
                {
                    SubtitleTranslateRules.EndTranslate();
                }
            }
        }
    }

    /// <summary>
    /// Applies one parsed stream event on the UI thread. Meta and Done replace the total only when
    /// it is positive. Done is stored rather than finished, so finishing waits until the stream
    /// returns. Failed shows the message and cancels the stream.
    /// </summary>
    private void HandleTranslateEvent(SrtTranslateEvent parsed, int version)
    {
        if (version != _translationVersion)
        {
            return;
        }

        switch (parsed.Kind)
        {
            case SrtTranslateEventKind.Meta:
                if (parsed.Total > 0)
                {
                    _progressTotal = parsed.Total;
                }
                UpdateProgressText();
                break;
            case SrtTranslateEventKind.Cues:
                // The done count from a Cues event is taken as is, even zero, while Done overrides
                // it only when positive.
                _progressDoneCount = parsed.DoneCount;
                ApplyTranslatedCues(parsed.Cues);
                UpdateProgressText();
                break;
            case SrtTranslateEventKind.Done:
                if (parsed.Total > 0)
                {
                    _progressTotal = parsed.Total;
                }
                if (parsed.DoneCount > 0)
                {
                    _progressDoneCount = parsed.DoneCount;
                }
                _pendingDone = parsed;
                UpdateProgressText();
                break;
            case SrtTranslateEventKind.Failed:
                HandleFailed(parsed.Message ?? "Translate failed", version);
                CancelTranslation();
                break;
        }
    }

    /// <summary>
    /// Writes cue text into Content by 1-based cue number. Numbers inside the list overwrite Sub in
    /// place, a number exactly one past the end appends a new cue with times parsed from its range,
    /// and any other number is skipped. Example: with 10 cues, Num 3 updates index 2, Num 11
    /// appends at index 10, and Num 13 is ignored.
    /// </summary>
    private void ApplyTranslatedCues(IReadOnlyList<SrtTranslateCue> cues)
    {
        if (cues == null || cues.Count == 0 || Content == null)
        {
            return;
        }

        var highestUpdatedIndex = -1;
        var list = Content;
        var cloned = false;
        foreach (var cue in cues)
        {
            var index = cue.Num - 1;
            if (index >= 0 && index < list.Count)
            {
                list[index].Sub = cue.Content;
                highestUpdatedIndex = index;
            }
            else if (index == list.Count)
            {
                var item = new SrtModel
                {
                    Order = cue.Num,
                    Sub = cue.Content
                };
                if (SubtitleOperation.TryParseSrtTimeRange(cue.Time, out var begin, out var end))
                {
                    item.BeginTime = begin;
                    item.EndTime = end;
                }
                // The list is copied before the first append so the Content setter receives a new
                // reference and raises a change; in-place Sub edits keep the same list.
                if (!cloned)
                {
                    list = new List<SrtModel>(list);
                    cloned = true;
                }
                list.Add(item);
                highestUpdatedIndex = list.Count - 1;
            }
        }

        if (cloned)
        {
            Content = list;
        }

        // The reported index is the last cue touched in this batch, in arrival order.
        if (highestUpdatedIndex >= 0)
        {
            _didApplyCues = true;
            LatestTranslatedIndex = highestUpdatedIndex;
        }
    }

    /// <summary>
    /// Completes a run after its Done event. When no cues were streamed, the full SRT is downloaded
    /// from the event's URL and parsed into Content; a missing URL, empty text, zero parsed cues or
    /// an error marks the run failed. If the run is still current, success is then built on the UI
    /// thread.
    /// </summary>
    private async Task FinishTranslationAsync(SrtTranslateEvent parsed, KeyValuePair<string, string> target, int version, CancellationToken cancellationToken)
    {
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        if (!_didApplyCues)
        {
            var resultUrl = parsed.SrtUrl;
            if (string.IsNullOrWhiteSpace(resultUrl))
            {
                RunOnUi(dispatcher, () => HandleFailed("Translate failed", version));
                return;
            }
            RunOnUi(dispatcher, () => ProgressText = "Loading translation...");
            try
            {
                var result = await MbpInterface.SubtitleTranslateContentAsync(resultUrl, cancellationToken);
                if (version != _translationVersion)
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(result))
                {
                    RunOnUi(dispatcher, () => HandleFailed("Translate failed", version));
                    return;
                }
                var parsedSrt = SubtitleOperation.ParseSrt(result);
                if (parsedSrt.Count == 0)
                {
                    RunOnUi(dispatcher, () => HandleFailed("Translate failed", version));
                    return;
                }
                RunOnUi(dispatcher, () =>
                {
                    Content = parsedSrt;
                    _didApplyCues = true;
                });
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                if (version == _translationVersion)
                {
                    var message = string.IsNullOrWhiteSpace(ex.Message) ? "Translate failed" : ex.Message;
                    RunOnUi(dispatcher, () => HandleFailed(message, version));
                    AppLogger.Exception(ex, "缓存字幕下载失败", "SubtitleTranslate");
                }
                return;
            }
        }

        if (version != _translationVersion)
        {
            return;
        }
        RunOnUi(dispatcher, () => CompleteSuccessfulTranslation(parsed, target));
    }

    /// <summary>
    /// Builds the translated subtitle item from the Done event's id and URL and the target pair,
    /// serializes the current cues as its SRT text, passes it to RememberTranslation and enables
    /// OK. Setting _gotDone turns later HandleFailed calls into no-ops.
    /// </summary>
    private void CompleteSuccessfulTranslation(SrtTranslateEvent parsed, KeyValuePair<string, string> target)
    {
        _gotDone = true;
        _streamFinished = true;
        var item = new SubtitleItemModel
        {
            sid = parsed.SrtId,
            file_path = parsed.SrtUrl ?? string.Empty,
            lang = target.Value,
            language = target.Key
        };
        AttachOriginalSubtitle(item);
        item.Type = SubtitleType.Subtitle;
        _translatedItem = item;
        _translatedContentText = SubtitleOperation.ToSrtText(Content);
        // Falls back to the original's sid, or to 0, when no source sid was resolved.
        var rememberSid = _sourceSid <= 0 ? (item.org_subtitle?.sid ?? 0) : _sourceSid;
        SubtitleTranslateRules.RememberTranslation(rememberSid, target.Key, item);
        IsOkEnabled = true;
        IsTranslating = false;
        ShowHud(true, "Translate succeed", TimeSpan.FromMilliseconds(1500));
    }

    /// <summary>
    /// Ignores failures from replaced runs and failures after success. Otherwise it marks the
    /// stream finished, disables OK, clears the busy flag and shows the message for two seconds.
    /// </summary>
    private void HandleFailed(string message, int version)
    {
        if (version != _translationVersion || _gotDone)
        {
            return;
        }
        _streamFinished = true;
        IsOkEnabled = false;
        IsTranslating = false;
        ShowHud(false, message, TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Runs the action inline on the dispatcher's thread; from any other thread it uses Invoke, so
    /// the caller waits until the action has run.
    /// </summary>
    private static void RunOnUi(Dispatcher dispatcher, Action action)
    {
        if (dispatcher.CheckAccess())
        {
            action();
            return;
        }
        dispatcher.Invoke(action);
    }

    /// <summary>
    /// Example: 12 done of 40 shows "Translating 12/40", and a done count above the total is capped
    /// at the total. Without a total, only the generic text is shown.
    /// </summary>
    private void UpdateProgressText()
    {
        ProgressText = _progressTotal > 0
            ? $"Translating {Math.Min(_progressDoneCount, _progressTotal)}/{_progressTotal}"
            : "Translating...";
    }

    /// <summary>
    /// Copies each cue into a new SrtModel so edits to one list never reach the other; null yields
    /// an empty list.
    /// </summary>
    private static List<SrtModel> CloneSrtList(IEnumerable<SrtModel>? source)
    {
        if (source == null)
        {
            return new List<SrtModel>();
        }
        return source.Select(item => new SrtModel
        {
            BeginTime = item.BeginTime,
            EndTime = item.EndTime,
            Order = item.Order,
            Sub = item.Sub,
            FontStyle = item.FontStyle,
            FontWeight = item.FontWeight,
            TextDecorations = item.TextDecorations,
            IsSelected = item.IsSelected
        }).ToList();
    }

    /// <summary>
    /// zh-cn and zh-tw in any casing become zh-CN and zh-TW; every other code is returned
    /// unchanged, and blank input becomes empty.
    /// </summary>
    private static string NormalizeLangCode(string? lang)
    {
        if (string.IsNullOrWhiteSpace(lang))
        {
            return string.Empty;
        }
        return lang.ToLowerInvariant() switch
        {
            "zh-cn" => "zh-CN",
            "zh-tw" => "zh-TW",
            _ => lang
        };
    }
    /// <summary>
    /// Bumping _hudVersion cancels the pending auto-hide of an earlier ShowHud.
    /// </summary>
    private void HideHud()
    {
        RunOnUi(Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher, () =>
        {
            _hudVersion++;
            IsHudVisible = false;
            HudMessage = string.Empty;
        });
    }

    /// <summary>
    /// Shows a message for the given time, by default 1.5 s for success and 2 s for failure. Each
    /// show takes a new HUD version, and the delayed hide clears the HUD only if no later show or
    /// hide happened and the message is unchanged.
    /// </summary>
    private void ShowHud(bool success, string message, TimeSpan? duration = null)
    {
        var hideAfter = duration ?? (success ? TimeSpan.FromMilliseconds(1500) : TimeSpan.FromSeconds(2));
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        RunOnUi(dispatcher, () =>
        {
            HudIsSuccess = success;
            HudMessage = message;
            IsHudVisible = true;
            var version = ++_hudVersion;
            _ = Task.Delay(hideAfter).ContinueWith(_ =>
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    if (version == _hudVersion && HudMessage == message)
                    {
                        IsHudVisible = false;
                        HudMessage = string.Empty;
                    }
                }));
            });
        });
    }
    /// <summary>
    /// Counter shared by ShowHud and HideHud for the auto-hide check.
    /// </summary>
    private int _hudVersion;
    public DelegateCommand<object> UnloadedCommand { get; set; }
    public DelegateCommand<object> SubtitleFunctionSwitchCommand { get; set; }
    public DelegateCommand<object> SubtitleTranslateCommand { get; set; }
    public DelegateCommand CancelTranslateCommand { get; set; }
    /// <summary>
    /// Set from the incoming message; TranslateAsync streams only for the values 1 and 2.
    /// </summary>
    public int BoxType { get; set; }
    public SubtitlePropertyModel SubtitleProperty { get; set; }
    public string SourceLanguageName { get => _sourceLanguageName; set => SetProperty(ref _sourceLanguageName, value); }
    private string _sourceLanguageName = string.Empty;


    private List<SrtModel> _content;
    /// <summary>
    /// The setter raises a change only when a different list reference is assigned.
    /// </summary>
    public List<SrtModel> Content
    {
        get => _content;
        set
        {
            SetProperty(ref _content, value);
        }
    }

    private string _to = string.Empty;
    public string To { get => _to; set => SetProperty(ref _to, value); }

    private double _progress;
    public double Progress { get => _progress; set => SetProperty(ref _progress, value); }

    private bool _isSelecting;
    public bool IsSelecting { get => _isSelecting; set => SetProperty(ref _isSelecting, value); }

    private bool _isTranslating;
    public bool IsTranslating { get => _isTranslating; set => SetProperty(ref _isTranslating, value); }

    private bool _isOkEnabled;
    public bool IsOkEnabled { get => _isOkEnabled; set => SetProperty(ref _isOkEnabled, value); }

    private string _progressText = string.Empty;
    public string ProgressText { get => _progressText; set => SetProperty(ref _progressText, value); }

    /// <summary>
    /// The setter raises a change on every assignment, even when the index is unchanged, so each
    /// applied cue batch notifies listeners.
    /// </summary>
    public int LatestTranslatedIndex
    {
        get => _latestTranslatedIndex;
        private set
        {
            _latestTranslatedIndex = value;
            RaisePropertyChanged();
        }
    }

    private string _hudMessage = string.Empty;
    public string HudMessage { get => _hudMessage; set => SetProperty(ref _hudMessage, value); }

    private bool _isHudVisible;
    /// <summary>
    /// Cleared by HideHud and by ShowHud's delayed hide.
    /// </summary>
    public bool IsHudVisible { get => _isHudVisible; set => SetProperty(ref _isHudVisible, value); }

    private bool _hudIsSuccess;
    public bool HudIsSuccess { get => _hudIsSuccess; set => SetProperty(ref _hudIsSuccess, value); }

}
