/*
 * Shows one button that starts or stops casting through an attached AppModel, with a SpellFlare
 * drawn on top of it. Until Attach supplies the model, clicks and refreshes do nothing. Attach
 * listens for CastState changes and reruns Update, which sets the label, icon, colours and enabled
 * state from that state. A click plays the flare only when the model is not already casting, then
 * toggles.
 */
namespace MelneVia;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelneVia.Casting;

/// Single button: cast GaldaNex, or stop it when running.
public sealed class CastButton : Grid
{
    private readonly Button _button = new();
    private readonly TextBlock _icon = new() { FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 14, Margin = new Thickness(0, 1, 8, 0) };
    private readonly TextBlock _title = new();
    private readonly SpellFlare _flare = new();
    private AppModel? _model;

    public CastButton()
    {
        ClipToBounds = false;
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(_icon);
        content.Children.Add(_title);
        _button.Content = content;
        _button.Click += OnClick;
        // The style is looked up on Loaded, once the control sits in a tree where the resource can
        // be found.
        Loaded += (_, _) => _button.Style = (Style)FindResource("ArcaneButton");

        Children.Add(_button);
        Children.Add(_flare);
    }

    public void Attach(AppModel model)
    {
        _model = model;
        // BeginInvoke queues the refresh onto the UI thread, so the model may raise this change
        // from any thread.
        model.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AppModel.CastState)) Dispatcher.BeginInvoke(Update); };
        Update();
    }

    private async void OnClick(object sender, RoutedEventArgs e)
    {
        if (_model is null) return;
        if (_model.CastState != CastState.Casting) _flare.Play();
        await _model.ToggleCastAsync();
    }

    private void Update()
    {
        if (_model is null) return;
        var state = _model.CastState;
        var casting = state == CastState.Casting;
        _title.Text = state switch { CastState.Starting => "Starting…", CastState.Casting => "Casting · stop", _ => "Cast GaldaNex" };
        _icon.Text = state switch { CastState.Starting => "\uE916", CastState.Casting => "\uE7F4", _ => "\uE714" };
        _button.Background = (Brush)FindResource(casting ? "Lime" : "Forest");
        _button.Foreground = (Brush)FindResource(casting ? "Ink" : "Paper");
        // Transitional states disable the button, so a second toggle can't begin mid-transition.
        _button.IsEnabled = state is not (CastState.Starting or CastState.Stopping or CastState.Restarting);
    }
}
