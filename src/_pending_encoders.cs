// PLACEHOLDER: the encoders helper replaces this file with the real code and deletes it.
using System.Collections.Concurrent; using System.Windows; using System.Windows.Controls;
namespace DalleRio;
public sealed class EncoderProfile { public string Id { get; set; } = ""; public bool IncludeInConnectAll { get; set; } }
internal sealed class EncoderSession { public BlockingCollection<byte[]> Packets = new(256); public string State = ""; }
public partial class MainWindow {
    private void LoadEncoderProfiles() => throw new NotImplementedException();
    private void SaveEncoderProfiles() => throw new NotImplementedException();
    private void ConnectEncoder(EncoderProfile profile) => throw new NotImplementedException();
    private void DisconnectEncoder(string id) => throw new NotImplementedException();
    private void StopAllMultiEncoders() { }
    private void RefreshEncoderDashboard() => throw new NotImplementedException();
    private void EditEncoderProfile(EncoderProfile? profile) => throw new NotImplementedException();
    private void StyleBroadcastButton(Button button) => throw new NotImplementedException();
    private void BroadcastCenter_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException();
}
public sealed partial class StudioSettingsPending { }
