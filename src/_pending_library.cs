// PLACEHOLDER: the library helper replaces this file with the real code and deletes it.
using System.Windows; using System.Windows.Input;
namespace DalleRio;
public sealed record QueueEntry(long Position, Song Song);
public partial class MainWindow {
    private void RefreshData() { }
    private void AddQueue(Song song) => throw new NotImplementedException();
    private bool Match(Song? song, string q) => throw new NotImplementedException();
    private bool Match(HistoryEntry entry, string q) => throw new NotImplementedException();
    private Song? SongFromHistory(HistoryEntry entry) => throw new NotImplementedException();
    private void ImportFolder_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void LibraryList_DoubleClick(object sender, MouseButtonEventArgs e) => throw new NotImplementedException();
    private void QueueList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => throw new NotImplementedException();
    private void QueueList_MouseMove(object sender, MouseEventArgs e) => throw new NotImplementedException();
    private void QueueList_DragOver(object sender, DragEventArgs e) => throw new NotImplementedException();
    private void QueueList_Drop(object sender, DragEventArgs e) => throw new NotImplementedException();
}
