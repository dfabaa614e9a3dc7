/*
 * Runs the tunnel client's main window. It loads a ClientConfig, builds a RelayClient from it, and
 * copies config values into the input fields; values go back into the config only after
 * SaveFieldsToConfig has checked them. Engine log lines and MetadataRecord telemetry come in
 * through listeners and are passed to the dispatcher, where ApplyTelemetry updates the endpoints,
 * counters and status styling, and clears _isRunning on error or idle. Tray events call the same
 * handlers as the window buttons. Closing either hides the window to the tray or stops the engine
 * before it really closes, and a timer keeps polling whether the target port has a local listener.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Choices;
using GarbeRo.Models;

namespace GarbeRo;

public partial class MainWindow : Window
{
    // Path data for eye icons
    private const string EyeOpenData =
        "M12,4.5 C7,4.5 2.73,7.61 1,12 C2.73,16.39 7,19.5 12,19.5 C17,19.5 21.27,16.39 23,12 C21.27,7.61 17,4.5 12,4.5 Z M12,17 C9.24,17 7,14.76 7,12 C7,9.24 9.24,7 12,7 C14.76,7 17,9.24 17,12 C17,14.76 14.76,17 12,17 Z M12,9 C10.34,9 9,10.34 9,12 C9,13.66 10.34,15 12,15 C13.66,15 15,13.66 15,12 C15,10.34 13.66,9 12,9 Z";

    private const string EyeClosedData =
        "M12,7 C14.76,7 17,9.24 17,12 C17,12.65 16.87,13.26 16.64,13.83 L19.56,16.75 C21.07,15.49 22.26,13.86 23,12 C21.27,7.61 17,4.5 12,4.5 C10.6,4.5 9.26,4.75 8.04,5.2 L10.17,7.33 C10.74,7.13 11.35,7 12,7 Z M2,4.27 L4.28,6.55 L4.74,7.01 C3.08,8.3 1.78,10.02 1,12 C2.73,16.39 7,19.5 12,19.5 C13.55,19.5 15.03,19.2 16.38,18.66 L16.8,19.08 L19.73,22 L21,20.73 L3.27,3 L2,4.27 Z M7.53,9.8 L9.08,11.35 C9.03,11.56 9,11.78 9,12 C9,13.66 10.34,15 12,15 C12.22,15 12.44,14.97 12.65,14.92 L14.2,16.47 C13.53,16.8 12.79,17 12,17 C9.24,17 7,14.76 7,12 C7,11.21 7.2,10.47 7.53,9.8 Z";

    /// <summary>
    /// Loaded once in the constructor and shared with _engine, so values saved here are the ones
    /// the engine reads on its next start or verification.
    /// </summary>
    private readonly ClientConfig _config;
    private readonly RelayClient _engine;
    private readonly TrayIconController _tray;
    /// <summary>
    /// Polls the OS listener tables every 1.5 seconds so the listener pill follows external
    /// programs opening or closing the target port.
    /// </summary>
    private readonly DispatcherTimer _listenerTimer;
    /// <summary>
    /// Must have at least 10 characters, because the HWID pill slices the first 10 and the last 8
    /// characters of it.
    /// </summary>
    private readonly string _fullHwid;

    /// <summary>
    /// True while fields are being filled from the config. Change handlers check it and return
    /// early, so programmatic updates neither save the config nor refresh the listener status.
    /// </summary>
    private bool _initializing = true;
    /// <summary>
    /// Set as soon as the user starts the tunnel, before StartAsync returns. It is cleared by a
    /// stop, and by ApplyTelemetry when the engine reports an error or idle state. While it is set,
    /// inputs stay locked and presets and profile loads are refused.
    /// </summary>
    private bool _isRunning;
    /// <summary>
    /// Marks the second pass through OnClosing, after the engine has been stopped, so the
    /// re-entered Close goes straight through.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Separates a real exit from the close button or Alt+F4, which only hide the window when
    /// RunInBackground is set.
    /// </summary>
    private bool _realExit;

    // Raw endpoint values (mask rendering happens in RenderEndpoints)
    private string _rawPublicEndpoint = "—";
    /// <summary>
    /// Both start as the same placeholder that RenderEndpoints and the copy helper treat as "no
    /// value yet".
    /// </summary>
    private string _rawDirectIp = "—";
    private string _rawLocalEndpoint = "—";

    // Last pin returned by the health check, enables the "use observed" button
    private string _observedPin = string.Empty;

    public MainWindow()
    {
        // Named controls exist only after this call, so every field assignment below must come
        // after it.
        InitializeComponent();

        _config = ClientConfig.LoadOrCreate();
        _engine = new RelayClient(_config);
        // Both listeners post to the dispatcher, so UI controls are only touched on the UI thread,
        // whichever thread the engine calls back on.
        _engine.AddLogListener((string line) => Dispatcher.InvokeAsync(() => AppendLog(line)));
        _engine.AddStatusListener((MetadataRecord t) => Dispatcher.InvokeAsync(() => ApplyTelemetry(t)));

        _tray = new TrayIconController();
        _tray.OpenRequested += () => Dispatcher.InvokeAsync(RestoreFromTray);
        // Tray actions reuse the button handlers with a fresh RoutedEventArgs; Details copies the
        // public endpoint as if its copy button were clicked.
        _tray.ToggleRequested += () => Dispatcher.InvokeAsync(() => ToggleTunnel_Click(this, new RoutedEventArgs()));
        _tray.DetailsRequested += () => Dispatcher.InvokeAsync(() => BtnCopyPublic_Click(this, new RoutedEventArgs()));
        _tray.ExitRequested += () => Dispatcher.InvokeAsync(ExitApplication);

        _fullHwid = _config.GetMachineFingerprint();
        // Shortens the fingerprint for the pill; a 64-character value shows as its first 10 and
        // last 8 characters joined by an ellipsis.
        TxtHwidPill.Text = $"HWID {_fullHwid[..10]}…{_fullHwid[^8..]}";
        TxtSysHwid.Text = "Client HWID:  " + _fullHwid;
        TxtSysConfigPath.Text = "Config EndPoint:  " + ClientConfig.ConfigPath;
        TxtLanIp.Text = DetectLanIp();

        LoadFieldsFromConfig();
        RefreshProfilesList();
        // Cleared only after fields and profiles are populated, so the SelectionChanged and
        // TextChanged events they raise do nothing.
        _initializing = false;

        _listenerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        _listenerTimer.Tick += (_, _) => UpdateLocalListenerStatus();
        _listenerTimer.Start();
        // Called once right away so the pill is correct before the first 1.5-second tick.
        UpdateLocalListenerStatus();

        AppendLog("Client desktop (WPF .NET 8) pronto.");
        // Fire-and-forget on the thread pool with no cancellation token; the window does not wait
        // for the result here.
        _ = Task.Run(() => _engine.VerifyCredentialsAsync(_config.ServerHost, _config.ApiPort, _config.CertPinSha256, default));
    }

    // ------------------------------------------------------------------
    // Config <-> fields binding
    // ------------------------------------------------------------------
    private void LoadFieldsFromConfig()
    {
        TxtServerHost.Text = _config.ServerHost;
        TxtPublicDomain.Text = _config.PublicDomain;
        TxtApiPort.Text = _config.ApiPort.ToString();
        TxtRelayPort.Text = _config.RelayPort.ToString();
        TxtCertPin.Text = _config.CertPinSha256;
        TxtTargetHost.Text = _config.TargetHost;
        TxtPort.Text = _config.TargetPort.ToString();
        ChkPp2.IsChecked = _config.ProxyProtocolV2;
        ChkBackground.IsChecked = _config.RunInBackground;
        // Index 0 covers "udp" and any unknown value, so the combo item order (default, tcp, ws)
        // must match these indices.
        CmbTransport.SelectedIndex = _config.Transport switch
        {
            "tcp" => 1,
            "ws" => 2,
            _ => 0,
        };
        TxtProtoBadge.Text = _config.Transport.ToUpperInvariant();
        TxtSysAccount.Text = "Account:  " + (_config.FindCredential()?.AccountKey ?? "—");
        // Refreshes the eye glyph so it matches the stored MaskEndpoint flag.
        UpdateEyeIcon();
    }

    private void UpdateEyeIcon()
    {
        EyePath.Data = Geometry.Parse(_config.MaskEndpoint ? EyeClosedData : EyeOpenData);
    }

    /// <summary>Validates field input and persists it into the config file.</summary>
    private bool SaveFieldsToConfig(bool showAlert = true)
    {
        // Checks run in field order and return at the first failure, before any config property is
        // written, so a rejected save leaves the config unchanged.
        var serverHost = TxtServerHost.Text.Trim();
        if (string.IsNullOrWhiteSpace(serverHost))
        {
            if (showAlert) MessageBox.Show("Informe o host do servidor.", "Configuração", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Port fields accept only 1 to 65535; text such as "0", "70000" or "abc" fails here.
        if (!int.TryParse(TxtApiPort.Text.Trim(), out var apiPort) || apiPort is < 1 or > 65535)
        {
            if (showAlert) MessageBox.Show("Porta da API inválida.", "Configuração", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        if (!int.TryParse(TxtRelayPort.Text.Trim(), out var relayPort) || relayPort is < 1 or > 65535)
        {
            if (showAlert) MessageBox.Show("Porta de relay inválida.", "Configuração", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        var targetHost = TxtTargetHost.Text.Trim();
        // A blank target host is not an error: it becomes loopback and is written back into the
        // field so the UI shows what will be saved.
        if (string.IsNullOrWhiteSpace(targetHost))
        {
            targetHost = "127.0.0.1";
            TxtTargetHost.Text = targetHost;
        }

        if (!int.TryParse(TxtPort.Text.Trim(), out var targetPort) || targetPort is < 1 or > 65535)
        {
            if (showAlert) MessageBox.Show("Informe uma porta de destino válida (1-65535).", "Configuração", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Uses the selected item's Tag, falling back to "udp" when no item is selected or it has
        // no Tag.
        var transport = (CmbTransport.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "udp";

        _config.ServerHost = serverHost;
        _config.PublicDomain = TxtPublicDomain.Text.Trim();
        _config.ApiPort = apiPort;
        _config.RelayPort = relayPort;
        _config.CertPinSha256 = TxtCertPin.Text.Trim();
        _config.TargetHost = targetHost;
        _config.TargetPort = targetPort;
        _config.Transport = transport;
        _config.ProxyProtocolV2 = ChkPp2.IsChecked == true;
        _config.RunInBackground = ChkBackground.IsChecked == true;
        // Everything is written in one Save call, after all validation has passed.
        _config.Save();
        return true;
    }

    /// <summary>
    /// Locks the connection fields while the tunnel runs. ChkBackground and the profile buttons are
    /// left out, so they stay usable.
    /// </summary>
    private void SetInputsEnabled(bool enabled)
    {
        TxtPort.IsEnabled = enabled;
        ChkPp2.IsEnabled = enabled;
        CmbTransport.IsEnabled = enabled;
        TxtServerHost.IsEnabled = enabled;
        TxtPublicDomain.IsEnabled = enabled;
        TxtApiPort.IsEnabled = enabled;
        TxtRelayPort.IsEnabled = enabled;
        TxtCertPin.IsEnabled = enabled;
        TxtTargetHost.IsEnabled = enabled;
        BtnResetCreds.IsEnabled = enabled;
    }

    // ------------------------------------------------------------------
    // Window chrome
    // ------------------------------------------------------------------
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // WPF's DragMove only works while the left button is down, hence the state check.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState.Minimized;

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Same branch OnClosing uses, so the close button and system close behave alike.
        if (_config.RunInBackground)
        {
            HideToTray();
            return;
        }

        ExitApplication();
    }

    private void HideToTray()
    {
        ShowInTaskbar = false;
        Hide();
        // The balloon is told whether the engine is currently Connected.
        _tray.ShowBalloon(_engine.State == Choice.Connected);
    }

    private void RestoreFromTray()
    {
        Show();
        ShowInTaskbar = true;
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    private void ExitApplication()
    {
        // Setting this before Close lets OnClosing skip the hide-to-tray branch.
        _realExit = true;
        Close();
    }

    private void NavTab_Checked(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while InitializeComponent is still building the tree, before the
        // panels are assigned.
        if (_initializing || PanelTunnel == null) return;
        // Exactly one panel is visible: the one whose nav button is checked.
        PanelTunnel.Visibility = NavTunnel.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PanelProfiles.Visibility = NavProfiles.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PanelSettings.Visibility = NavSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PanelSystem.Visibility = NavSystem.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    // ------------------------------------------------------------------
    // Tunnel controls
    // ------------------------------------------------------------------
    private async void ToggleTunnel_Click(object sender, RoutedEventArgs e)
    {
        if (_isRunning)
        {
            // The toggle is disabled during StopAsync so a second click cannot start a run or
            // another stop while the first is pending.
            ToggleTunnel.IsEnabled = false;
            TxtPowerTitle.Text = "Stopping…";
            TxtPowerSub.Text = "Closing connection";
            await _engine.StopAsync();
            _isRunning = false;
            ToggleTunnel.IsChecked = false;
            ToggleTunnel.IsEnabled = true;
            SetInputsEnabled(true);
            return;
        }

        // Start requires a successful validated save, so the engine always starts from the values
        // on screen.
        if (!SaveFieldsToConfig())
        {
            ToggleTunnel.IsChecked = false;
            return;
        }

        // Running state and the input lock are set before StartAsync awaits, so telemetry arriving
        // during the start already sees _isRunning as true.
        _isRunning = true;
        ToggleTunnel.IsChecked = true;
        SetInputsEnabled(false);
        await _engine.StartAsync(default);
    }

    private void CmbTransport_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_initializing) return;
        // Saves only the transport right away, without validating the other fields. The combo is
        // disabled while running, so this only happens when stopped.
        var transport = (CmbTransport.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "udp";
        TxtProtoBadge.Text = transport.ToUpperInvariant();
        _config.Transport = transport;
        _config.Save();
        UpdateLocalListenerStatus();
    }

    private void TxtPort_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_initializing) return;
        // The port is not saved here; it only refreshes the listener indicator. The value is
        // persisted on start, settings save or preset.
        UpdateLocalListenerStatus();
    }

    private void BtnPreset_Click(object sender, RoutedEventArgs e)
    {
        // Presets are ignored while running because they would change a locked configuration.
        if (_isRunning) return;
        if (sender is System.Windows.Controls.Button btn && btn.Tag is string tag)
        {
            // The Tag is "port|transport": "5000|ws" sets the port to 5000 and selects index 2.
            // Tags with fewer than two parts do nothing.
            var parts = tag.Split('|');
            if (parts.Length >= 2)
            {
                TxtPort.Text = parts[0];
                // This raises SelectionChanged, which saves the transport on its own, before the
                // full save below.
                CmbTransport.SelectedIndex = parts[1] switch
                {
                    "tcp" => 1,
                    "ws" => 2,
                    _ => 0,
                };
                // Silent save; if another field is invalid, nothing is persisted but the port and
                // transport stay changed on screen.
                SaveFieldsToConfig(false);
            }
        }
    }

    private void BtnMask_Click(object sender, RoutedEventArgs e)
    {
        // The mask flag is persisted immediately and applies only to display; the raw values and
        // the copy buttons are unaffected.
        _config.MaskEndpoint = !_config.MaskEndpoint;
        _config.Save();
        UpdateEyeIcon();
        RenderEndpoints();
    }

    private void RenderEndpoints()
    {
        // Masking applies only after a real endpoint has arrived. The direct IP is masked under
        // the same condition.
        if (_config.MaskEndpoint && _rawPublicEndpoint != "—")
        {
            var portIndex = _rawPublicEndpoint.LastIndexOf(':');
            // Keeps the text from the last colon onward, so "host:4567" becomes eight dots then
            // ":4567". Without a colon, or with one at index 0, only the dots remain.
            TxtPublicEndpoint.Text = "●●●●●●●●" + (portIndex > 0 ? _rawPublicEndpoint[portIndex..] : "");
            var directIndex = _rawDirectIp.LastIndexOf(':');
            TxtDirectIp.Text = "●●●●●●●●" + (directIndex > 0 ? _rawDirectIp[directIndex..] : "");
        }
        else
        {
            TxtPublicEndpoint.Text = _rawPublicEndpoint;
            TxtDirectIp.Text = _rawDirectIp;
        }
        // The local endpoint is always shown in full.
        TxtLocalEndpoint.Text = _rawLocalEndpoint;
    }

    // ------------------------------------------------------------------
    // Copy buttons with visual feedback
    // ------------------------------------------------------------------
    private async Task CopyWithFeedbackAsync(System.Windows.Controls.Button btn, string value, string label)
    {
        // Empty values and the placeholder dash are not copied, so nothing is logged or changed on
        // the button.
        if (string.IsNullOrWhiteSpace(value) || value == "—")
            return;
        Clipboard.SetText(value);
        AppendLog($"{label} copiado: {value}");
        var original = btn.Content;
        btn.Content = "Copiado!";
        await Task.Delay(1400);
        // A second click during the delay captures "Copiado!" as its original. The first click's
        // restore returns the real label, and this check stops the second one from writing
        // "Copiado!" back.
        if (Equals(btn.Content, "Copiado!"))
            btn.Content = original;
    }

    private async void BtnCopyPublic_Click(object sender, RoutedEventArgs e)
        => await CopyWithFeedbackAsync(BtnCopyPublic, _rawPublicEndpoint, "Endereço público");

    private async void BtnCopyDirect_Click(object sender, RoutedEventArgs e)
        => await CopyWithFeedbackAsync(BtnCopyDirect, _rawDirectIp, "IP direto");

    private async void BtnCopyLocal_Click(object sender, RoutedEventArgs e)
        => await CopyWithFeedbackAsync(BtnCopyLocal, _rawLocalEndpoint, "Endereço público");

    private async void BtnCopyHwid_Click(object sender, RoutedEventArgs e)
        => await CopyWithFeedbackAsync(BtnCopyHwid, _fullHwid, "HWID");

    // ------------------------------------------------------------------
    // Settings tab
    // ------------------------------------------------------------------
    private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
    {
        // Feedback and re-verification happen only after a valid save, so the check runs against
        // the saved host, port and pin.
        if (!SaveFieldsToConfig()) return;
        TxtSettingsFeedback.Text = $"Configuração salva: {_config.ServerHost}:{_config.ApiPort} (API) · {_config.RelayPort} (relay)";
        AppendLog(TxtSettingsFeedback.Text);
        // Re-runs the same background credential check as startup, now with the newly saved
        // values.
        _ = Task.Run(() => _engine.VerifyCredentialsAsync(_config.ServerHost, _config.ApiPort, _config.CertPinSha256, default));
    }

    private void BtnUseLocal_Click(object sender, RoutedEventArgs e)
    {
        // These presets only fill the fields; nothing is saved until the user saves, runs a health
        // check or starts the tunnel.
        TxtServerHost.Text = "127.0.0.1";
        TxtApiPort.Text = "8080";
        TxtRelayPort.Text = "32025";
    }

    private void BtnUseProd_Click(object sender, RoutedEventArgs e)
    {
        TxtServerHost.Text = "relay.example";
        TxtPublicDomain.Text = "relay.example";
        TxtApiPort.Text = "8080";
        TxtRelayPort.Text = "32025";
    }

    private async void BtnHealth_Click(object sender, RoutedEventArgs e)
    {
        // Saving first means the probe uses validated, persisted host, port and pin values.
        if (!SaveFieldsToConfig()) return;
        BtnHealth.IsEnabled = false;
        TxtSettingsFeedback.Text = $"Consultando {_config.ServerHost}:{_config.ApiPort}…";
        // The button is disabled during the await so the probe cannot be started twice at once.
        var result = await _engine.ProbeEndpointAsync(_config.ServerHost, _config.ApiPort, _config.CertPinSha256, default);
        // The observed pin is kept whether or not the probe succeeded, and the "use observed"
        // button is enabled only when it is non-blank.
        _observedPin = result.GetObservedPin();
        BtnPinObserved.IsEnabled = !string.IsNullOrWhiteSpace(_observedPin);

        if (result.GetOk())
        {
            // The pin preview takes at most 16 characters, so shorter pins are shown whole without
            // an out-of-range slice.
            TxtSettingsFeedback.Text =
                $"Servidor v{result.GetName()} · relay {result.GetRoundTripMs()} · {result.GetVersion()} Mbps\n" +
                $"Cert pin: {result.GetObservedPin()[..Math.Min(16, result.GetObservedPin().Length)]}…";
            AppendLog($"Health OK: relay {result.GetRoundTripMs()}, pin observado = {result.GetObservedPin()}");
        }
        else
        {
            TxtSettingsFeedback.Text = "Falha: " + result.GetError();
            AppendLog("Health falhou: " + result.GetError());
        }
        BtnHealth.IsEnabled = true;
    }

    private void BtnPinObserved_Click(object sender, RoutedEventArgs e)
    {
        // Without a prior health check that returned a pin there is nothing to apply.
        if (string.IsNullOrWhiteSpace(_observedPin)) return;
        TxtCertPin.Text = _observedPin;
        // The pin goes into the field first because SaveFieldsToConfig reads the pin from
        // TxtCertPin.
        SaveFieldsToConfig(false);
        // Shows at most 20 characters of the pin, matching the shortening used elsewhere.
        TxtSettingsFeedback.Text = "Pin TLS fixado a partir do servidor atual: " + _observedPin[..Math.Min(20, _observedPin.Length)] + "…";
        AppendLog("Pin configurado para " + _observedPin);
    }

    private void BtnResetCreds_Click(object sender, RoutedEventArgs e)
    {
        // Validated fields are saved first; the reset is skipped if validation fails.
        if (!SaveFieldsToConfig()) return;
        // After removal, the account label reads as empty until telemetry reports an account
        // again.
        _config.RemoveCredential();
        TxtSysAccount.Text = "Account:  — (será gerada no próximo start)";
        TxtSettingsFeedback.Text = "Credenciais resetadas. Saved to " + _config.GetCredentialKey();
        AppendLog(TxtSettingsFeedback.Text);
    }

    // ------------------------------------------------------------------
    // Profiles
    // ------------------------------------------------------------------
    private void RefreshProfilesList()
    {
        // Re-set ItemsSource so WPF re-renders the custom item templates.
        ProfilesList.ItemsSource = null;
        // Called after every change to _config.Profiles, because the list control reads the list
        // again only when ItemsSource is reassigned.
        ProfilesList.ItemsSource = _config.Profiles;
    }

    private void BtnSaveProfile_Click(object sender, RoutedEventArgs e)
    {
        // Profiles are built from the saved config, not from the raw fields, so an invalid field
        // blocks saving a profile.
        if (!SaveFieldsToConfig()) return;
        var name = TxtProfileName.Text.Trim();
        // An unnamed profile is named after the target port, such as "Túnel 5000" for port 5000.
        if (string.IsNullOrWhiteSpace(name))
            name = $"Túnel {_config.TargetPort}";

        // Names are unique ignoring case: saving "web" replaces an existing "Web". The new entry
        // goes first, so the newest profile is at the top.
        _config.Profiles.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        // The snapshot holds target, transport, PROXY v2 flag and server fields; the cert pin and
        // background flag stay global.
        _config.Profiles.Insert(0, new TunnelProfile
        {
            Name = name,
            TargetHost = _config.TargetHost,
            TargetPort = _config.TargetPort,
            Transport = _config.Transport,
            ProxyProtocolV2 = _config.ProxyProtocolV2,
            ServerHost = _config.ServerHost,
            PublicDomain = _config.PublicDomain,
            ApiPort = _config.ApiPort,
            RelayPort = _config.RelayPort,
        });
        _config.Save();
        RefreshProfilesList();
        AppendLog($"Perfil '{name}' salvo.");
    }

    private void BtnLoadProfile_Click(object sender, RoutedEventArgs e)
    {
        if (_isRunning)
        {
            // Loading is refused while running because it would rewrite fields that are locked
            // during a run.
            MessageBox.Show("Pare o túnel antes de carregar um perfil.", "Configuração", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The button's Tag must carry the TunnelProfile instance; anything else is ignored.
        if (sender is not System.Windows.Controls.Button btn || btn.Tag is not TunnelProfile profile) return;

        _config.TargetHost = profile.TargetHost;
        _config.TargetPort = profile.TargetPort;
        _config.Transport = profile.Transport;
        _config.ProxyProtocolV2 = profile.ProxyProtocolV2;
        _config.ServerHost = profile.ServerHost;
        _config.PublicDomain = profile.PublicDomain;
        _config.ApiPort = profile.ApiPort;
        _config.RelayPort = profile.RelayPort;
        _config.Save();

        // Raising the flag suppresses the transport and port change handlers during the reload;
        // one listener refresh follows afterwards.
        _initializing = true;
        LoadFieldsFromConfig();
        _initializing = false;
        UpdateLocalListenerStatus();
        // Checking the nav button raises NavTab_Checked, which switches back to the tunnel panel.
        NavTunnel.IsChecked = true;
        AppendLog($"Perfil '{profile.Name}' carregado.");
    }

    private void BtnDeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button btn || btn.Tag is not TunnelProfile profile) return;
        // Removes by reference, so the Tag must be the same instance held in Profiles. Deletion is
        // allowed while running.
        _config.Profiles.Remove(profile);
        _config.Save();
        RefreshProfilesList();
    }

    private void BtnOpenConfig_Click(object sender, RoutedEventArgs e)
    {
        var dir = Path.GetDirectoryName(ClientConfig.ConfigPath);
        // Explorer is opened only when the config directory exists; otherwise the click does
        // nothing.
        if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", dir) { UseShellExecute = true });
    }

    private void BtnClearLog_Click(object sender, RoutedEventArgs e)
    {
        TxtLog.Clear();
    }

    // ------------------------------------------------------------------
    // Listener detection
    // ------------------------------------------------------------------
    private void UpdateLocalListenerStatus()
    {
        // An empty or out-of-range port shows a dash with a grey dot; text and pill colours keep
        // their last values.
        if (!int.TryParse(TxtPort.Text.Trim(), out var port) || port is < 1 or > 65535)
        {
            TxtListener.Text = "—";
            ListenerDot.Fill = new SolidColorBrush(Color.FromRgb(120, 120, 128));
            return;
        }

        try
        {
            var props = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
            var transport = (CmbTransport.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "udp";

            // TCP listeners are always checked. UDP listeners are checked only for transports
            // other than tcp or ws, so a UDP-only socket on the port counts as serving only in UDP
            // mode.
            var tcpListening = props.GetActiveTcpListeners().Any(ep => ep.Port == port);
            // Matching is by port number alone, across every local address the OS reports.
            var udpListening = transport is not ("tcp" or "ws")
                && props.GetActiveUdpListeners().Any(ep => ep.Port == port);

            var isServing = tcpListening || udpListening;
            TxtListener.Text = isServing
                ? $"Listening on 127.0.0.1:{port}"
                : $"No local listener on {port}";
            TxtListener.Foreground = new SolidColorBrush(isServing
                ? Color.FromRgb(135, 230, 165)
                : Color.FromRgb(142, 142, 155));
            ListenerDot.Fill = new SolidColorBrush(isServing
                ? Color.FromRgb(74, 222, 128)
                : Color.FromRgb(102, 102, 114));
            ListenerPill.BorderBrush = new SolidColorBrush(isServing
                ? Color.FromRgb(36, 82, 54)
                : Color.FromRgb(35, 35, 44));
        }
        catch
        {
            // On failure only the text changes; the dot and colours keep their previous state.
            TxtListener.Text = $"Unable to read local ports ({port})";
        }
    }

    // ------------------------------------------------------------------
    // Telemetry from the engine
    // ------------------------------------------------------------------
    private void ApplyTelemetry(MetadataRecord t)
    {
        // The raw values are stored before rendering so masking and the copy buttons always work
        // from the unmasked text.
        _rawPublicEndpoint = t.GetPublicEndpoint();
        _rawDirectIp = t.GetDisplayEndpoint();
        _rawLocalEndpoint = t.GetTargetEndpoint();
        RenderEndpoints();

        TxtRxTotal.Text = FormatBytes(t.GetBytesOut());
        TxtTxTotal.Text = FormatBytes(t.GetBytesIn());
        TxtRxRate.Text = FormatBytes(t.GetLastUploadBytes()) + "/s";
        TxtTxRate.Text = FormatBytes(t.GetLastDownloadBytes()) + "/s";
        // A negative round-trip time means no measurement, shown as a dash.
        TxtLatency.Text = t.GetRelayRttMs() < 0 ? "—" : $"{t.GetRelayRttMs()} ms";
        TxtPeers.Text = t.GetActiveStreams().ToString();
        TxtSysAccount.Text = "Account:  " + t.GetAccountKey();
        // Formats with TimeSpan's "hh", which is the hours component of the duration.
        TxtUptime.Text = "Uptime " + t.GetDuration().ToString(@"hh\:mm\:ss");

        // The tray gets the state and public endpoint for every update, before the window's own
        // styling is chosen.
        _tray.UpdateStatus(t.GetState(), t.GetPublicEndpoint());
        switch (t.GetState())
        {
            case Choice.Connected:
                TxtHeaderStatus.Text = "Protected";
                TxtHeaderStatus.Foreground = new SolidColorBrush(Color.FromRgb(244, 244, 245));
                HeaderDot.Fill = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                HeaderBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(64, 64, 76));
                PowerCard.BorderBrush = new SolidColorBrush(Color.FromRgb(64, 64, 76));
                UptimePill.Opacity = 1;
                TxtPowerTitle.Text = "Protected";
                TxtPowerSub.Text = t.GetMessage();
                TxtEndpointState.Text = "PUBLIC ENDPOINT";
                TxtEndpointState.Foreground = new SolidColorBrush(Color.FromRgb(244, 244, 245));
                // Connected, Authenticating and Reconnecting all keep the toggle checked, so a
                // telemetry update alone never turns it off.
                ToggleTunnel.IsChecked = true;
                break;
            case Choice.Authenticating:
            case Choice.Reconnecting:
                TxtHeaderStatus.Text = t.GetState() == Choice.Authenticating ? "Starting" : "Reconnecting";
                TxtHeaderStatus.Foreground = new SolidColorBrush(Color.FromRgb(212, 212, 216));
                HeaderDot.Fill = new SolidColorBrush(Color.FromRgb(212, 212, 216));
                HeaderBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(50, 50, 60));
                PowerCard.BorderBrush = new SolidColorBrush(Color.FromRgb(48, 48, 58));
                UptimePill.Opacity = 0.75;
                TxtPowerTitle.Text = TxtHeaderStatus.Text;
                TxtPowerSub.Text = t.GetMessage();
                TxtEndpointState.Text = "PUBLIC ENDPOINT · CONNECTING";
                TxtEndpointState.Foreground = new SolidColorBrush(Color.FromRgb(161, 161, 170));
                ToggleTunnel.IsChecked = true;
                break;
            case Choice.Forbidden:
                TxtHeaderStatus.Text = "Error";
                TxtHeaderStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 115, 115));
                HeaderDot.Fill = new SolidColorBrush(Color.FromRgb(255, 95, 95));
                HeaderBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(110, 38, 38));
                PowerCard.BorderBrush = new SolidColorBrush(Color.FromRgb(110, 38, 38));
                UptimePill.Opacity = 0.6;
                TxtPowerTitle.Text = "Connection failed";
                TxtPowerSub.Text = t.GetMessage();
                TxtEndpointState.Text = "PUBLIC ENDPOINT · ERROR";
                TxtEndpointState.Foreground = new SolidColorBrush(Color.FromRgb(255, 115, 115));
                // Forbidden ends the run from the window's side: the toggle is released and inputs
                // unlock without calling StopAsync.
                _isRunning = false;
                ToggleTunnel.IsChecked = false;
                SetInputsEnabled(true);
                break;
            default:
                TxtHeaderStatus.Text = "Idle";
                TxtHeaderStatus.Foreground = new SolidColorBrush(Color.FromRgb(154, 154, 166));
                HeaderDot.Fill = new SolidColorBrush(Color.FromRgb(102, 102, 114));
                HeaderBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(38, 38, 48));
                PowerCard.BorderBrush = new SolidColorBrush(Color.FromRgb(30, 30, 37));
                UptimePill.Opacity = 0.7;
                TxtPowerTitle.Text = "Disconnected";
                TxtPowerSub.Text = string.IsNullOrWhiteSpace(t.GetMessage()) ? "Pronto para conectar" : t.GetMessage();
                TxtEndpointState.Text = "PUBLIC ENDPOINT · OFFLINE";
                TxtEndpointState.Foreground = new SolidColorBrush(Color.FromRgb(113, 113, 122));
                // Every other state counts as idle, and it resets the run only if one was active,
                // so idle updates while stopped leave the controls alone.
                if (_isRunning)
                {
                    _isRunning = false;
                    ToggleTunnel.IsChecked = false;
                    SetInputsEnabled(true);
                }
                break;
        }
    }

    private void AppendLog(string line)
    {
        // Lines are appended without limit until the user clears the log.
        TxtLog.AppendText(line + Environment.NewLine);
        TxtLog.ScrollToEnd();
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------
    private static string DetectLanIp()
    {
        try
        {
            // Connecting a UDP socket sends no packets; it only makes the OS choose a route and
            // local address, which is read back as the LAN IP.
            using var socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            socket.Connect("1.1.1.1", 80);
            if (socket.LocalEndPoint is System.Net.IPEndPoint endpoint)
                return endpoint.Address.ToString();
        }
        catch
        {
            // ignored
        }
        // Any failure, or a local endpoint that is not an IP endpoint, falls back to loopback.
        return "127.0.0.1";
    }

    private static string FormatBytes(long bytes)
    {
        // Uses binary units: 1536 gives "1.5 KB", 5,000,000 gives "4.8 MB", and 2^31 gives "2.000
        // GB". Numbers use the current culture's decimal separator.
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F3} GB";
    }

    // ------------------------------------------------------------------
    // Shutdown
    // ------------------------------------------------------------------
    protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The close button, Alt+F4 and system close all land here. Only ExitApplication sets
        // _realExit, so other closes only hide when background mode is on.
        if (!_realExit && _config.RunInBackground)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }

        _listenerTimer.Stop();
        // With no running tunnel, or on the second pass after the engine has stopped, the close
        // goes ahead at once.
        if (_isClosing || !_isRunning)
        {
            _tray.Dispose();
            base.OnClosing(e);
            return;
        }

        // The first close of a running tunnel is cancelled so the engine can stop. Calling Close
        // again re-enters this method with _isClosing set, and that pass completes.
        e.Cancel = true;
        _isClosing = true;
        await _engine.StopAsync();
        _tray.Dispose();
        Close();
    }
}
