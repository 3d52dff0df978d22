/*
 * Creates the player window for the configured or given engine, closing existing player windows
 * first so only the new one remains. Closing has two steps: first a Close message goes to the
 * player view model through the event aggregator. Then every VLC, mpv or FFmpeg player window is
 * prepared and closed on the UI thread before creation continues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Models;
using DalroTia.Views;
using Prism.Events;
using Prism.Ioc;

namespace DalroTia.Resources.Helper
{
    internal static class PlayerWindowFactory
    {
        public static Window Create(IContainerExtension container)
        {
            // Takes the engine from the global settings.
            return Create(container, App.GlobalVariable.SettingConstant.Engine);
        }

        public static Window Create(IContainerExtension container, PlayerEngine engine)
        {
            ForceCloseExisting(container);
            // Any engine other than Mpv or FFmpeg, including undefined values, falls back to the
            // VLC window.
            return engine switch
            {
                PlayerEngine.Mpv => container.Resolve<PlayerMpvWindow>(),
                PlayerEngine.FFmpeg => container.Resolve<PlayerFFmpegWindow>(),
                _ => container.Resolve<PlayerVlcWindow>()
            };
        }

        /// <summary>
        /// Send the Close signal to the player view model and close every
        /// existing player window on the UI thread.
        /// </summary>
        public static void ForceCloseExisting(IContainerExtension container)
        {
            IEventAggregator? ea = null;
            // If the aggregator can't be resolved, nothing is closed and creation still goes on.
            try { ea = container.Resolve<IEventAggregator>(); }
            catch (Exception ex)
            {
                AppLogger.Warning($"[PlayerWindowFactory] Resolve IEventAggregator failed: {ex.Message}", "Player", ex);
                return;
            }
            ForceCloseExisting(ea);
        }

        public static void ForceCloseExisting(IEventAggregator? ea)
        {
            if (ea is null) return;
            try
            {
                AppLogger.Info("[PlayerWindowFactory] ForceCloseExisting begin", "Player");
                // The payload is keyed by the player view model's key and holds a single Close
                // entry with no value.
                var dict = new KeyDictionary(PrismManager.PlayerViewModel,
                    new Dictionary<string, object?> { { "Close", null } });
                ea.GetEvent<MessageSentEvent>().Publish(dict);

                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher is null)
                {
                    AppLogger.Warning("[PlayerWindowFactory] No Dispatcher", "Player");
                    return;
                }

                void ClosePlayers()
                {
                    // ToList up-front so we are not enumerating Application.Current.Windows
                    // while another window Close()s in the same tick (InvalidOperationException).
                    var players = Application.Current.Windows.Cast<Window>()
                        .Where(w => w is PlayerVlcWindow || w is PlayerMpvWindow || w is PlayerFFmpegWindow)
                        .ToList();
                    AppLogger.Info($"[PlayerWindowFactory] closing {players.Count} player window(s)", "Player");
                    foreach (var w in players)
                    {
                        try
                        {
                            // Each window type gets its own PrepareForReplaceClose call before
                            // Close.
                            if (w is PlayerMpvWindow m) m.PrepareForReplaceClose();
                            else if (w is PlayerVlcWindow v) v.PrepareForReplaceClose();
                            else if (w is PlayerFFmpegWindow f) f.PrepareForReplaceClose();
                            // Windows that are neither loaded nor visible are not closed.
                            if (w.IsLoaded || w.IsVisible) w.Close();
                        }
                        catch (Exception ex)
                        {
                            // If preparing or closing throws, the window is at least hidden and
                            // the loop moves on to the next one.
                            AppLogger.Warning($"[PlayerWindowFactory] Close {w.GetType().Name}: {ex.Message}", "Player", ex);
                            try { w.Hide(); } catch { /* ignore */ }
                        }
                    }
                }

                // Runs directly when already on the UI thread; otherwise Invoke blocks at Send
                // priority until the windows are closed, so the old windows are gone before Create
                // resolves the new one unless an error occurs.
                if (dispatcher.CheckAccess())
                    ClosePlayers();
                else
                    dispatcher.Invoke(ClosePlayers, DispatcherPriority.Send);

                AppLogger.Info("[PlayerWindowFactory] ForceCloseExisting done", "Player");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failed close never stops Create.
                AppLogger.Warning($"[PlayerWindowFactory] ForceCloseExisting failed: {ex.Message}", "Player", ex);
            }
        }
    }
}
