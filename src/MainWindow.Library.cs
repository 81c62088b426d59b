using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace DalleRio;
public partial class MainWindow : Window
{
    /// <summary>
    /// Reloads the library, queue and history from the database. New lists each time, so the
    /// ListBoxes get a new ItemsSource and redraw. Runs before the mixer exists, so no audio here.
    /// </summary>
    private void RefreshData()
    {
        library=Query("SELECT id,path,title,artist,album FROM songs WHERE library_hidden=0 ORDER BY artist COLLATE NOCASE,title COLLATE NOCASE",ReadSong);
        queueEntries=Query("SELECT s.id,s.path,s.title,s.artist,s.album,q.position FROM queue q JOIN songs s ON s.id=q.song_id ORDER BY q.position",r=>new QueueEntry(r.GetInt64(5),ReadSong(r)));
        queue=queueEntries.Select(x=>x.Song).ToList();
        // Newest first, capped at the last 500 plays. played_utc is UTC text; it shows as local time.
        history=Query("SELECT id,song_id,artist,title,played_utc FROM history ORDER BY id DESC LIMIT 500",
            r=>new HistoryEntry(r.GetInt64(0),r.GetInt64(1),r.GetString(2),r.GetString(3),DateTime.Parse(r.GetString(4),CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal).ToLocalTime()));
        FilterLibrary();
        QueueList.ItemsSource=queueEntries;
        HistoryList.ItemsSource=history;
        SearchAll();
    }
    private List<T> Query<T>(string sql,Func<SqliteDataReader,T> read)
    {
        using var cmd=db.CreateCommand(); cmd.CommandText=sql;
        using var r=cmd.ExecuteReader();
        var list=new List<T>(); while(r.Read()) list.Add(read(r));
        return list;
    }
    /// <summary>Reads a song from the first five columns: id, path, title, artist, album.</summary>
    private static Song ReadSong(SqliteDataReader r)=>new(r.GetInt64(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4));
    private void ImportFolder_Click(object sender,RoutedEventArgs e)
    {
        var dialog=new OpenFolderDialog{Title="Import a music folder"};
        if(dialog.ShowDialog(this)!=true)return;
        // EnumerationOptions skips folders that cannot be opened instead of stopping the walk.
        var files=Directory.EnumerateFiles(dialog.FolderName,"*",new EnumerationOptions{RecurseSubdirectories=true}).Where(x=>AudioExtensions.Contains(Path.GetExtension(x))).ToList();
        using(var tx=db.BeginTransaction())
        {
            foreach(var path in files)
            {
                string title=Path.GetFileNameWithoutExtension(path),artist="",album="";
                // A file TagLib cannot read is still added, titled by its file name.
                try
                {
                    using var tags=TagLib.File.Create(path);
                    if(!string.IsNullOrWhiteSpace(tags.Tag.Title))title=tags.Tag.Title;
                    artist=tags.Tag.JoinedPerformers??"";album=tags.Tag.Album??"";
                }
                catch{}
                using var cmd=db.CreateCommand(); cmd.Transaction=tx;
                // A path already in the library keeps its row and is shown again if it was hidden.
                cmd.CommandText="INSERT INTO songs(path,title,artist,album) VALUES($path,$title,$artist,$album) ON CONFLICT(path) DO UPDATE SET library_hidden=0";
                Bind(cmd,("$path",path),("$title",title),("$artist",artist),("$album",album)); cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        RefreshData();
        Status.Text=$"Imported {files.Count} audio files from {dialog.FolderName}.";
    }
    private void AddQueue(Song song)
    {
        using(var cmd=db.CreateCommand())
        { cmd.CommandText="INSERT INTO queue(song_id) VALUES($song)"; Bind(cmd,("$song",song.Id)); cmd.ExecuteNonQuery(); }
        RefreshData();
        // A running rotation picks the song up on an empty standby deck; while nothing plays the
        // song waits in the queue for Play.
        if(decks[active].Playing) PrepareStandby();
        Status.Text="Queued: "+song.Display;
    }
    private void LibraryList_DoubleClick(object sender,MouseButtonEventArgs e){ if(LibraryList.SelectedItem is Song song) AddQueue(song); }
    // An empty deck passes a null song, which never matches.
    private bool Match(Song? song,string q)=>song!=null&&new SearchFilter{query=q,owner=this}.MatchesSong(song);
    private bool Match(HistoryEntry entry,string q)=>new SearchFilter{query=q,owner=this}.MatchesHistory(entry);
    private Song? SongFromHistory(HistoryEntry entry)=>new SearchFilter{owner=this}.FindSong(entry);
    private void QueueList_PreviewMouseLeftButtonDown(object sender,MouseButtonEventArgs e)
    {
        queueDragStart=e.GetPosition(QueueList);
        // A press off every entry (e.g. on the scroll bar) leaves no entry, so no drag starts.
        queueDragEntry=(ItemsControl.ContainerFromElement(QueueList,(DependencyObject)e.OriginalSource) as ListBoxItem)?.DataContext as QueueEntry;
    }
    private void QueueList_MouseMove(object sender,MouseEventArgs e)
    {
        if(queueDragEntry==null||e.LeftButton!=MouseButtonState.Pressed)return;
        Vector moved=e.GetPosition(QueueList)-queueDragStart;
        if(Math.Abs(moved.X)<SystemParameters.MinimumHorizontalDragDistance&&Math.Abs(moved.Y)<SystemParameters.MinimumVerticalDragDistance)return;
        // DoDragDrop blocks until the drop or cancel; the marker goes in either case.
        DragDrop.DoDragDrop(QueueList,queueDragEntry,DragDropEffects.Move);
        queueDragEntry=null; ClearQueueMarker();
    }
    private void QueueList_DragOver(object sender,DragEventArgs e)
    {
        if(!e.Data.GetDataPresent(typeof(QueueEntry))){e.Effects=DragDropEffects.None;return;}
        QueueDropIndex(e,out double y);
        if(queueDropMarker is not QueueDropAdorner marker)
        { marker=new QueueDropAdorner(QueueList); AdornerLayer.GetAdornerLayer(QueueList)?.Add(marker); queueDropMarker=marker; }
        marker.Y=y; marker.InvalidateVisual();
        e.Effects=DragDropEffects.Move;
    }
    private void QueueList_Drop(object sender,DragEventArgs e)
    {
        if(e.Data.GetData(typeof(QueueEntry)) is QueueEntry entry) MoveQueueEntry(entry.Position,QueueDropIndex(e,out _));
        ClearQueueMarker();
    }
    /// <summary>
    /// The insertion index: the entry under the pointer, or the one after it when the pointer is
    /// below its middle; off every entry, past the last one (Count). y is the line's height in
    /// QueueList.
    /// </summary>
    private int QueueDropIndex(DragEventArgs e,out double y)
    {
        var item=ItemsControl.ContainerFromElement(QueueList,(DependencyObject)e.OriginalSource) as ListBoxItem;
        if(item==null)
        {
            item=QueueList.ItemContainerGenerator.ContainerFromIndex(QueueList.Items.Count-1) as ListBoxItem;
            y=item?.TranslatePoint(new Point(0,item.ActualHeight),QueueList).Y??0;
            return QueueList.Items.Count;
        }
        bool after=e.GetPosition(item).Y>item.ActualHeight/2;
        y=item.TranslatePoint(new Point(0,after?item.ActualHeight:0),QueueList).Y;
        return QueueList.ItemContainerGenerator.IndexFromContainer(item)+(after?1:0);
    }
    /// <summary>The queue's insertion line: a horizontal line across the list at Y.</summary>
    private sealed class QueueDropAdorner : Adorner
    {
        public double Y;
        // The line takes no pointer hits, so the drag keeps finding the entry beneath it.
        public QueueDropAdorner(UIElement list):base(list){IsHitTestVisible=false;}
        protected override void OnRender(DrawingContext dc)=>dc.DrawLine(new Pen(Brushes.DeepSkyBlue,2),new Point(0,Y),new Point(AdornedElement.RenderSize.Width,Y));
    }
}
