/*
 * Handles keyboard shortcuts and shows live jingle progress. Shortcuts are stored as gesture
 * strings built by Gesture and checked by ValidGesture. They are loaded from a JSON file at
 * startup, edited as a copy in a settings window, and written back on save. HandleBoundKey turns
 * key presses into the same string format and runs the matching deck, microphone, broadcast or
 * search action. GlobalTargetDeck picks which deck those actions affect. UpdateJinglePads
 * refreshes each playing jingle's bar and time, and stops jingles whose reader has reached its
 * end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Microsoft.Data.Sqlite;
using TagLib;
using StoreArtwork = System.Collections.Generic.List<(byte[] Data, string MimeType, string? Description)>;
using File = System.IO.File;
using Path = System.IO.Path;
using UserControl = System.Windows.Controls.UserControl;

namespace DalleRio;

public partial class MainWindow
{
    private void UpdateJinglePads()
    {
        // Loops over an array copy of jingleVoices, so calling StopJingle inside the loop does not
        // enumerate a collection that is being changed.
        foreach (var (index,state) in jingleVoices.ToArray())
        {
            if (state.Reader.Position >= state.Reader.Length) { StopJingle(index); continue; }
            if (!jingleDisplays.TryGetValue(index, out var display)) continue;
            double total = state.Reader.TotalTime.TotalSeconds;
            double current = state.Reader.CurrentTime.TotalSeconds;
            // The bar runs from 0 to 1, for example 3 s of a 12 s jingle gives 0.25. A zero total
            // shows 0 instead of dividing by zero.
            display.Bar.Value = total > 0 ? Math.Clamp(current / total, 0, 1) : 0;
            display.Time.Text = FormatJingleTime(current) + " / " + FormatJingleTime(total);
        }
    }
    /// <summary>
    /// Each call returns a new dictionary, so callers can change it freely. The keys are function
    /// names used throughout this class, and the values use Gesture's string format.
    /// </summary>
    private static Dictionary<string,string> DefaultBindings() => new() { ["Push to Talk (hold)"]="F9", ["Play / Pause"]="Space", ["Next Track"]="F10", ["Stop"]="Ctrl+F6", ["MIC Lock / Unlock"]="F12", ["Go Live / Stop Live"]="Ctrl+Shift+L", ["Search Library"]="Ctrl+F" };
    private string pttKey=>bindings["Push to Talk (hold)"];
    /// <summary>
    /// Builds a canonical gesture string with modifiers always in Ctrl, Alt, Shift order, for
    /// example Ctrl+Shift with L gives "Ctrl+Shift+L", so it can be compared directly with stored
    /// bindings. Windows keys, bare modifier keys, None, System and Escape return "", which callers
    /// treat as "not a shortcut".
    /// </summary>
    private static string Gesture(Key key,ModifierKeys mods)
    {
        if(key==Key.LWin||key==Key.RWin) return "";
        if(key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt) return "";
        if(key is Key.None or Key.System or Key.Escape) return "";
        var parts=new List<string>();
        if(mods.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if(mods.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if(mods.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        parts.Add(key.ToString());
        return string.Join("+",parts);
    }
    /// <summary>
    /// An empty value means unbound and is accepted. Otherwise the last part must parse as a Key
    /// other than None or Escape, and every earlier part must be Ctrl, Alt or Shift with no
    /// repeats, so "Shift+Shift+A" is rejected.
    /// </summary>
    private static bool ValidGesture(string value)
    {
        if(string.IsNullOrEmpty(value)) return true;
        var parts=value.Split('+');
        if(!Enum.TryParse(parts[^1],out Key key)||key is Key.None or Key.Escape) return false;
        return parts.Take(parts.Length-1).All(p=>p is "Ctrl" or "Alt" or "Shift")&&parts.Take(parts.Length-1).Distinct().Count()==parts.Length-1;
    }
    private void LoadKeyBindings()
    {
        // If there is no saved file, the current bindings are left unchanged.
        try { if(!File.Exists(BindingsPath)) return;
            var saved=JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(BindingsPath));
            if(saved==null) return;
            // Maps older saved function names onto the current ones.
            var renamedFunctions=new Dictionary<string,string>{["Deck A Play / Pause"]="Play / Pause",["Deck A Next"]="Next Track",["Deck A Stop"]="Stop"};
            foreach(var (function,gesture) in saved)
            {
                string target=renamedFunctions.TryGetValue(function,out var renamed)?renamed:function;
                // Skips unknown function names and malformed gestures, so the key set of bindings
                // never grows.
                if(!bindings.ContainsKey(target)||!ValidGesture(gesture)) continue;
                // An old-named entry is used only when the file does not also contain the new
                // name, so the new name wins whatever the dictionary order. For example, with
                // "Deck A Stop":"F5" and "Stop":"F6", Stop becomes F6.
                if(!renamedFunctions.ContainsKey(function)||!saved.ContainsKey(target))
                    bindings[target]=gesture;
            }
            // If two functions share a non-empty gesture, every binding is reset to defaults. A
            // null saved gesture passes ValidGesture but makes this check throw, and the catch
            // then resets as well.
            if(bindings.Values.Where(x=>x.Length>0).Distinct().Count()!=bindings.Values.Where(x=>x.Length>0).Count()) ResetKeyBindings();
        }catch{ ResetKeyBindings(); }
    }
    /// <summary>
    /// Clears first, so any key not in the defaults is dropped.
    /// </summary>
    private void ResetKeyBindings() { bindings.Clear(); foreach(var pair in DefaultBindings()) bindings[pair.Key]=pair.Value; }
    /// <summary>
    /// Opens a non-modal editor that works on the copy "chosen". bindings and the file change only
    /// when Save is clicked. Each function listed in the tabs must exist in chosen, or the indexer
    /// throws.
    /// </summary>
    private void KeyBindings_Click(object sender, RoutedEventArgs e)
    {
        var win=new Window { Width=650,Height=570,MinWidth=560,MinHeight=430,Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner };
        var root=SettingsVisuals.Apply(win,"Key Bindings");
        root.Children.Add(new TextBlock { Text="Select a shortcut, then press a key or combination. Esc cancels · Backspace clears.",Foreground=SettingsVisuals.Muted,TextWrapping=TextWrapping.Wrap,Margin=new System.Windows.Thickness(0,0,0,12) });
        var chosen=new Dictionary<string,string>(bindings);
        var buttons=new Dictionary<string,Button>();
        var tabs=new TabControl { Background=SettingsVisuals.Background,BorderThickness=new System.Windows.Thickness(0),Foreground=SettingsVisuals.Foreground,MinHeight=345 };
        foreach(var (groupName,functions) in new[]{("General",new[]{"Play / Pause","Next Track","Stop"}),("Microphone",new[]{"Push to Talk (hold)","MIC Lock / Unlock"}),("Broadcast",new[]{"Go Live / Stop Live"}),("Library",new[]{"Search Library"})})
        {
            var list=new StackPanel { Margin=new System.Windows.Thickness(8,15,8,8) };
            foreach(var name in functions)
            {
                var row=new Grid { Margin=new System.Windows.Thickness(0,5,0,8) };
                row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
                row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(180)});
                row.Children.Add(SettingsVisuals.Label(name));
                var capture=SettingsVisuals.Button(chosen[name].Length==0?"Unbound":chosen[name],true);
                Grid.SetColumn(capture,1); row.Children.Add(capture); list.Children.Add(row); buttons[name]=capture;
                capture.Click+=(_,_)=>{
                    capture.Content="Press any key...";
                    var dialog=new Window { Width=420,Height=185,Owner=win,WindowStartupLocation=WindowStartupLocation.CenterOwner };
                    var dialogRoot=SettingsVisuals.Apply(dialog,"Capture Shortcut");
                    dialogRoot.Children.Add(new TextBlock { Text="Press a key or combination\nEsc = Cancel    Backspace = Clear",Foreground=SettingsVisuals.Foreground,TextAlignment=TextAlignment.Center,Margin=new System.Windows.Thickness(10,15,10,0) });
                    dialog.PreviewKeyDown+=(_,args)=>{
                        // Alt combinations arrive as Key.System, with the real key in SystemKey.
                        var pressed=args.Key==Key.System?args.SystemKey:args.Key;
                        if(pressed==Key.Escape) { args.Handled=true; dialog.Close(); return; }
                        if(pressed==Key.Back) { chosen[name]=""; args.Handled=true; dialog.Close(); return; }
                        string value=Gesture(pressed,Keyboard.Modifiers);
                        // A bare modifier gives "", and the event is left unhandled, so the dialog
                        // stays open until the main key is pressed.
                        if(value.Length==0) return;
                        var used=chosen.FirstOrDefault(p=>p.Key!=name&&p.Value==value);
                        // Declining the reassignment keeps the dialog open for another key.
                        // Accepting it unbinds the other function and updates its button caption.
                        if(used.Key!=null&&SettingsVisuals.ShowMessage(dialog,value+" is assigned to "+used.Key+". Reassign?","Key conflict",MessageBoxButton.YesNo)!=MessageBoxResult.Yes) { args.Handled=true; return; }
                        if(used.Key!=null) { chosen[used.Key]=""; buttons[used.Key].Content="Unbound"; }
                        chosen[name]=value; args.Handled=true; dialog.Close();
                    };
                    // Runs on every close path, including Esc, and replaces the "Press any key..."
                    // caption.
                    dialog.Closed+=(_,_)=>capture.Content=chosen[name].Length==0?"Unbound":chosen[name];
                    dialog.ShowDialog();
                };
            }
            tabs.Items.Add(new TabItem { Header=groupName,Content=SettingsVisuals.Card(list),Background=SettingsVisuals.Panel,Padding=new System.Windows.Thickness(12,7,12,7) });
        }
        SettingsVisuals.StyleTabs(tabs); tabs.SelectedIndex=0; root.Children.Add(tabs);
        var actions=new StackPanel { Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new System.Windows.Thickness(0,12,0,0) };
        var reset=SettingsVisuals.Button("Reset Defaults");
        var save=SettingsVisuals.Button("Save Bindings",true);
        actions.Children.Add(reset); actions.Children.Add(save); root.Children.Add(actions);
        reset.Click+=(_,_)=>{ chosen.Clear(); foreach(var pair in DefaultBindings()) chosen[pair.Key]=pair.Value; foreach(var pair in buttons) pair.Value.Content=chosen[pair.Key]; };
        // Refuses to save while two functions share a non-empty shortcut. Push-to-talk is turned
        // off before its hold key can change. The whole bindings dictionary is then written in the
        // JSON shape that LoadKeyBindings reads.
        save.Click+=(_,_)=>{ if(chosen.Values.Where(v=>v.Length>0).Distinct().Count()!=chosen.Values.Count(v=>v.Length>0)) { SettingsVisuals.ShowMessage(win,"Two functions cannot share the same shortcut.","Key conflict"); return; } SetPushToTalk(false); foreach(var pair in chosen) bindings[pair.Key]=pair.Value; Directory.CreateDirectory(Path.GetDirectoryName(BindingsPath)!); File.WriteAllText(BindingsPath,JsonSerializer.Serialize(bindings)); win.Close(); };
        win.Show();
    }
    /// <summary>
    /// Chooses the deck for global shortcuts in this order: the active deck while rotation runs,
    /// then the only playing deck, then the last manually used deck if it is loaded, then the other
    /// deck if it is loaded, and otherwise the last manual deck. Assumes two decks, with
    /// lastManualDeck being 0 or 1.
    /// </summary>
    private int GlobalTargetDeck()
    {
        if(rotationStarted) return active;
        if(decks[0].Playing && !decks[1].Playing) return 0;
        if(decks[1].Playing && !decks[0].Playing) return 1;
        if(decks[lastManualDeck].Song!=null) return lastManualDeck;
        return decks[1-lastManualDeck].Song!=null ? 1-lastManualDeck : lastManualDeck;
    }
    private bool HandleBoundKey(Key key,bool repeat)
    {
        // Returns false while a text or password box has focus, so typing is never taken as a
        // shortcut.
        if(Keyboard.FocusedElement is TextBoxBase || Keyboard.FocusedElement is PasswordBox) return false;
        string formatted=Gesture(key,Keyboard.Modifiers);
        if(formatted.Length==0) return false;
        // Push-to-talk is checked first. Auto-repeats while the key is held are reported as
        // handled but do not call SetPushToTalk again.
        if(formatted==pttKey) { if(!repeat) SetPushToTalk(true); return true; }
        // Other bound keys are swallowed on repeat without running their action, so holding a
        // toggle key does not flip it over and over.
        if(repeat) return bindings.Values.Contains(formatted);
        foreach(var binding in bindings)
        {
            if(binding.Value!=formatted) continue;
            switch(binding.Key)
            {
                case "Play / Pause": if(decks[GlobalTargetDeck()].Playing) { if(GlobalTargetDeck()==0) PauseA_Click(this,new RoutedEventArgs()); else PauseB_Click(this,new RoutedEventArgs()); } else if(GlobalTargetDeck()==0) PlayA_Click(this,new RoutedEventArgs()); else PlayB_Click(this,new RoutedEventArgs()); break;
                case "Next Track": SkipToNext(GlobalTargetDeck()); break;
                case "Stop": if(GlobalTargetDeck()==0) StopA_Click(this,new RoutedEventArgs()); else StopB_Click(this,new RoutedEventArgs()); break;
                // When micAllowed is false, the key is still reported as handled but does nothing.
                case "MIC Lock / Unlock": if(micAllowed)MicToggle_Click(this,new RoutedEventArgs()); break;
                case "Go Live / Stop Live": ToggleBroadcast_Click(this,new RoutedEventArgs()); break;
                case "Search Library": FocusSearch(); break;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Removes the drop marker from QueueList's adorner layer if there is one. Clearing the field
    /// makes repeated calls do nothing.
    /// </summary>
    private void ClearQueueMarker()
    { if(queueDropMarker is null)return; AdornerLayer.GetAdornerLayer(QueueList)?.Remove(queueDropMarker); queueDropMarker=null; }
    private void Queue_DragLeave(object sender,DragEventArgs e) => ClearQueueMarker();
}
