/*
 * Builds and drives the main WPF window of a client that logs in to a broadcast server, subscribes
 * to topics and shows their fields as columns of a DataGrid bound to `app.RowList`. Connection,
 * subscription, pause and save/load work is passed to the `App` instance, while this class keeps
 * the controls enabled or disabled to match. Most-recent lists of addresses, topics and folders,
 * plus the column layout, are kept under HKEY_CURRENT_USER through `readRegistry` and
 * `writeRegistry`. `m_broadcast_columns` maps each field name to a "minWidth,displayIndex" string.
 * It is filled from the registry or the defaults, edited by `addRemCol`, turned into columns by
 * `createColumns` and written back by `saveView` when `IsViewSaved` is false.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using NLog;
using CyveLia.Datafeed;
using Microsoft.Win32;
using System.Windows.Data;

namespace BQList
{
  /// <summary>
  /// Main Window class
  /// </summary>
  public partial class MainWindow : Window
  {
    /// <summary>
    /// The saved layout is read before the field menu is built, so each item's check state can
    /// reflect it; the defaults apply only when nothing was saved.
    /// </summary>
    public MainWindow()
    {
      app = (App)App.Current;
      InitializeComponent();
      readColumnRegistry();
      if (m_broadcast_columns.Count == 0)
      {
        getDefaultMinWidths();
      }

      foreach (var field in app.mFieldMap.GetFieldsList())
      {
        var input = new MenuItem();
        // Underscores are doubled so the menu shows a literal underscore instead of taking it as
        // an access key; `addRemCol` and `saveView` undo the doubling to get back the field name.
        input.Header = field.name.Replace("_", "__");
        input.IsCheckable = true;
        // The check state is set before the Checked and Unchecked handlers are attached, so
        // building the menu neither adds columns nor marks the view unsaved.
        input.IsChecked = m_broadcast_columns.ContainsKey(field.name);
        input.StaysOpenOnClick = true;
        input.Checked += addRemCol;
        input.Unchecked += addRemCol;
        fieldSelector.Items.Add(input);
      }
      // The layout just loaded or defaulted matches what is stored, so `saveView` has nothing to
      // write until the user changes it.
      IsViewSaved = true;

      app.ErrorUpdateEvent += error_update;
    }
    
    void error_update(object sender, MyEventArgs error)
    {
      logger.Error(error.Message);
      // `Dispatcher.Invoke` runs the text update on the window's thread, so the handler can be
      // raised from any thread.
      this.Dispatcher.Invoke(new Action(() => { errorMsg.Text = error.Message; }));
    }
    
    void enableDataControls()
    {
      // Cancel, cancel-all and pause make sense only while at least one subscription exists.
      var is_subscriptions = app.Subscriptions.Count > 0;
      cancelButton.IsEnabled = is_subscriptions;
      cancelAllButton.IsEnabled = is_subscriptions;
      pauseButton.IsEnabled = is_subscriptions;
      updatePauseButtonText();
    }

    void getDefaultMinWidths()
    {
      // The default display order is the list order with width 80, so "PRODUCT" becomes "80,0" and
      // "BID" becomes "80,4".
      for (int index=0; index < DEFAULT_BQ_FIELDS.Count; index++) 
        m_broadcast_columns[DEFAULT_BQ_FIELDS[index]] = string.Format("80,{0}", index);
    }

    /// <summary>
    /// Puts every control into the disconnected state. It runs on window load and after a
    /// disconnect.
    /// </summary>
    void resetGUI()
    {
      errorMsg.Text = "";
      connectInfo.Text = "Disconnected";
      connectButton.IsEnabled = true;
      connectButton.IsDefault = true;
      requestButton.IsEnabled = false;
      requestButton.IsDefault = false;
      snapCheckBox.IsEnabled = false;
      logMsgCheckBox.IsEnabled = true;
      cancelButton.IsEnabled = false;
      cancelAllButton.IsEnabled = false;
      disconnectButton.IsEnabled = false;
      disconnectButton.IsCancel = false;
      openMenu.IsEnabled = false;
      saveMenu.IsEnabled = false;
      saveWDataMenu.IsEnabled = false;
      dataGridList.Columns.Clear();
      topicComboBox.Items.Clear();
      topicComboBox.IsEnabled = false;
      uriComboBox.IsEnabled = true;
      dataModeComboBox.IsEnabled = false;
      dataModeComboBox.Items.Clear();
      // `requestButtonClick` casts `SelectedIndex` straight to `FEConsumer.DataMode`, so these
      // items must stay in the order of that enum's values; index 1 makes "Delayed" the default.
      dataModeComboBox.Items.Insert(0,"Live");
      dataModeComboBox.Items.Insert(1,"Delayed");
      dataModeComboBox.Items.Insert(2,"Canned");
      dataModeComboBox.SelectedIndex = 1;
      pauseButton.Content = "PAUSE";
      pauseButton.IsEnabled = false;
    }

    void windowLoaded(object sender, RoutedEventArgs e) 
    {
      resetGUI();
      readUriRegistry();
    }

    void connectButtonClick(object sender, RoutedEventArgs args)
    {
      // The topic history is loaded at connect time, so the topic box offers recent entries once
      // it is enabled.
      readTopicRegistry();
      try
      {
        var input = uriComboBox.Text.Trim();
        // "user-42@server" splits into user "user", serial "42" and host "server". Any extra '-'
        // or '@', for example inside a hostname, yields more than three parts, and the input is
        // rejected.
        var loginInfo = input.Split(new[] { '-', '@' });
        if (loginInfo.Length == 3)
        {
          // The address goes into the recent list before the login attempt, so it is kept even if
          // the connection fails.
          writeRegistry(URI_COMBOBOX_REGKEY, input, URI_COMBOBOX_MAX_REGISTRY);
          dataGridList.Columns.Clear();
          var args_dict = new Dictionary<string, string>(5);
          args_dict["user"] = loginInfo[0];
          args_dict["serial"] = loginInfo[1];
          args_dict["host"] = loginInfo[2];

          // Cancelling the key-file dialog ends the attempt without calling `connectAndLogin`.
          if (!getOTPfile(args_dict)) return;
          
          if (app.connectAndLogin(args_dict))
          {
            logMsgCheckBox.IsEnabled = false;
            connectButton.IsEnabled = false;
            connectButton.IsDefault = false;
            disconnectButton.IsEnabled = true;
            disconnectButton.IsCancel = true;
            requestButton.IsEnabled = true;
            requestButton.IsDefault = true;
            topicComboBox.IsEnabled = true;
            snapCheckBox.IsEnabled = true;
            dataModeComboBox.IsEnabled = true;
            openMenu.IsEnabled = true;
            saveMenu.IsEnabled = true;
            saveWDataMenu.IsEnabled = true;
            connectInfo.Text = "Connected";
            errorMsg.Text = "";
            // The list is reloaded to show the new most-recent order, and the text is set again
            // afterwards so the box keeps showing the address just used.
            readUriRegistry();
            uriComboBox.Text = input;
            fieldSelector.IsEnabled = true;
          }
          else 
          {
            System.Windows.MessageBox.Show("Failed to connect to FDS Broadcast Server.\nPlease check BQList.log for details","Connection Failure",MessageBoxButton.OK,MessageBoxImage.Exclamation);
          }
        }
        else
        {
          System.Windows.MessageBox.Show("Connection info must be of the form: 'username-serial@hostname'","Invalid Input format",MessageBoxButton.OK,MessageBoxImage.Exclamation);
        }
      }
      catch (Exception ex)
      {
        System.Windows.MessageBox.Show("Error: " + ex.Message);
      }
    }

    /// <summary>
    /// Asks for the key-counter file and splits its path into `args["path"]` and
    /// `args["deviceID"]`. For example, "C:\keys\dev01.data" gives path "C:\keys" and deviceID
    /// "dev01". Returns false when no file was chosen.
    /// </summary>
    bool getOTPfile(Dictionary<string, string> args)
    {
      var dlg = new Microsoft.Win32.OpenFileDialog();
      dlg.DefaultExt = ".data"; // Required file extension 
      dlg.Title = "Select the otp key-counter file for authentication";
      // Starts in the folder remembered from the last pick, or in the executable's folder when
      // none is stored.
      dlg.InitialDirectory = readRegistry(OTP_PATH_REGKEY, 1).Count == 0 ?
        AppDomain.CurrentDomain.BaseDirectory : readRegistry(OTP_PATH_REGKEY, 1)[0].Value;
      // If opening the dialog throws, it is shown again from the current working directory.
      try { dlg.ShowDialog(); }
      catch (Exception)
      {
        dlg.InitialDirectory = System.IO.Directory.GetCurrentDirectory();
        dlg.ShowDialog();
      }

      if (dlg.FileName.Length == 0) return false; // dialog cancelled
      int idx = dlg.FileName.LastIndexOf('\\');
      args["path"] = dlg.FileName.Substring(0, idx);
      args["deviceID"] = dlg.FileName.Substring(idx + 1);
      args["deviceID"] = Path.GetFileNameWithoutExtension(args["deviceID"]);

      // A limit of 1 means only the newest folder is kept, as "item1".
      writeRegistry(OTP_PATH_REGKEY, args["path"], 1);
      return true;
    }

    void disconnectButtonClick(object sender, RoutedEventArgs args)
    {
      try
      {
        app.disconnect();
        resetGUI();
      }
      catch (Exception ex)
      {
        logger.Error(ex.Message);
      }
    }

    void requestButtonClick(object sender, RoutedEventArgs args)
    {
      try
      {
        // Topics are trimmed and upper-cased before being stored and subscribed, so "ibm " and
        // "IBM" become one history entry.
        var ticker = topicComboBox.Text.Trim().ToUpperInvariant();

        // handle empty input
        if (ticker.Length == 0) return;

        // Save the current topic to the registry
        writeRegistry(TOPIC_COMBOBOX_REGKEY, ticker, TOPIC_COMBOBOX_MAX_REGISTRY);

        // `IsChecked` is a nullable bool, so only an explicit true requests a snapshot.
        var snapMode = (snapCheckBox.IsChecked.HasValue == true && snapCheckBox.IsChecked.Value == true) ?
          FEConsumer.SnapshotMode.REQUIRE_SNAPSHOT : FEConsumer.SnapshotMode.NO_SNAPSHOT;

        var dataMode = (FEConsumer.DataMode)dataModeComboBox.SelectedIndex;

        if (app.subscribe(ticker, snapMode, dataMode))
        {
          readTopicRegistry();
          errorMsg.Text = "";
          topicComboBox.Text = ticker;

          // Create columns if this is the first subscription request
          if (dataGridList.Columns.Count == 0)
          {
            // Columns are built only when the grid has none. Later subscriptions share the same
            // columns and `RowList`.
            createColumns();
          }

          // this routine enables cancel, cancelAll and pause buttons     
          enableDataControls();
        }
      }
      catch (Exception ex)
      {
        logger.Error(ex, "Request Failure");
      }
    }

    void cancelButtonClick(object sender, RoutedEventArgs args)
    {
      try
      {
        // Unsubscribes the trimmed text as typed, without the upper-casing that
        // `requestButtonClick` applies.
        app.unsubscribeSingle(topicComboBox.Text.Trim());
        enableDataControls();
      }
      catch (Exception e)
      {
        logger.Error(e.Message);
      }
    }

    void cancelAllButtonClick(object sender, RoutedEventArgs args)
    {
      try
      {
        app.unsubAll();
        enableDataControls();
      }
      catch (Exception e)
      {
        logger.Error(e.Message);
      }
    }

    void readColumnRegistry()
    {
        // With a limit of -1 the counter in `readRegistry` never equals it, so every stored column
        // is read.
        var data = readRegistry(BQ_COL_REGKEY, -1);
        m_broadcast_columns = new Dictionary<string, string>();
        foreach (var column_set in data) m_broadcast_columns[column_set.Key] = column_set.Value;
    }

    void readTopicRegistry()
    {
      topicComboBox.Items.Clear();
      var data = readRegistry(TOPIC_COMBOBOX_REGKEY, TOPIC_COMBOBOX_MAX_REGISTRY);
      foreach (KeyValuePair<string, string> kvp in data)
      {
        topicComboBox.Items.Add(kvp.Value);
      }
    }

    void readUriRegistry()
    {
      uriComboBox.Items.Clear();
      var data = readRegistry(URI_COMBOBOX_REGKEY, URI_COMBOBOX_MAX_REGISTRY);
      foreach (KeyValuePair<string, string> kvp in data)
      {
        uriComboBox.Items.Add(kvp.Value);
      }
    }

    /// <summary>
    /// `CreateSubKey` opens the key or creates it empty, so a first run returns an empty list. Only
    /// string values are returned, but `count` also counts other value types. `max` therefore
    /// limits how many values are examined rather than how many come back.
    /// </summary>
    List<KeyValuePair<string, string>> readRegistry(string key, int max)
    {
      var cbList = new List<KeyValuePair<string, string>>();
      using RegistryKey rKeyUrl = Registry.CurrentUser.CreateSubKey(key);
      Int32 count = 0;
      foreach (String regValName in rKeyUrl.GetValueNames())
      {
        if (rKeyUrl.GetValue(regValName) is string)
        {
          KeyValuePair<string, string> item = new KeyValuePair<string, string>(regValName, (string)rKeyUrl.GetValue(regValName));
          cbList.Add(item);
        }
        count++;
        if (count == max)
        {
          break;
        }
      }
      return cbList;
    }

    /// <summary>
    /// Keeps a most-recent list of values named "item1", "item2" and so on. The new value becomes
    /// "item1", earlier values shift down, and at most `max` values are written. Example with max 3
    /// and A, B, C stored: writing C gives [A,B,C], then [A,B] after removal, then item1=C,
    /// item2=A, item3=B. Failures are logged rather than thrown.
    /// </summary>
    void writeRegistry(string key, string value, int max)
    {
      try
      {
        var stringList = new List<string>();
        using RegistryKey rKeyUrl = Registry.CurrentUser.CreateSubKey(key);
        var temp = (string)rKeyUrl.GetValue("item1");
        int count = 0;
        if (temp == value)
        {
          // Rewriting an unchanged newest entry would give the same order, so it is skipped.
          return; // ignore since this is already the last item saved 
        }
        foreach (String regValName in rKeyUrl.GetValueNames())
        {
          if (rKeyUrl.GetValue(regValName) is string)
          {
            count++;
            var val = (string)rKeyUrl.GetValue(regValName);
            // Blank entries are dropped while the list is gathered, so they are not shifted down
            // again.
            if (!string.IsNullOrWhiteSpace(val))
            {
              stringList.Add(val);
            }
          }
        }

        // now search for the item in the list and remove
        // note: this will remove all occurrences of the same string in the list
        count = 0;
        while (count < stringList.Count)
        {
          if (stringList[count] == value)
          {
            stringList.RemoveAt(count);
            count = 0; // reset and start over
          }
          count++;
        }

        rKeyUrl.SetValue("item1", value);
        for (int i = 0; i < stringList.Count; i++)
        {
          // "item1" already holds the new value, so index i is written as "item(i+2)", and the
          // loop stops once `max` names are used.
          if (i + 1 == max) // max number of items to save in the registry
          {
            break;
          }
          rKeyUrl.SetValue("item" + (i + 2).ToString(), stringList[i]);
        }

      }
      catch (Exception ex)
      {
        logger.Error(ex.Message);
      }
    }

    /// <summary>
    /// Replaces the key's contents with exactly the given name/value pairs, deleting every existing
    /// value first.
    /// </summary>
    void writeRegistry(string key, List<KeyValuePair<string, string>> values)
    {
      using RegistryKey rKeyUrl = Registry.CurrentUser.CreateSubKey(key);
      foreach (string keyname in rKeyUrl.GetValueNames())
      {
        rKeyUrl.DeleteValue(keyname);
      }
      foreach (var item in values)
      {
        rKeyUrl.SetValue(item.Key, item.Value);
      }
    }

    void addRemCol(object sender, RoutedEventArgs e)
    {
      var mi = (MenuItem)sender;
      // Passes the menu header in its doubled-underscore form; column headers use the same form,
      // so they compare equal.
      addRemCol(mi.Header.ToString(), mi.IsChecked);
    }

    /// <summary>
    /// Adds or removes one field column and keeps `m_broadcast_columns` in step. `hdr` is the plain
    /// field name, and it also forms the indexer binding path, for example "[BID]".
    /// </summary>
    void addRemCol(string colHeader, bool addCol)
    {
      var hdr = colHeader.Replace("__","_");
      if (addCol)
      {
        DataGridLengthConverter converter = new DataGridLengthConverter();
        var width = (DataGridLength)converter.ConvertFromString("*");
        // Setting `ItemsSource` here lets a column picked before any subscription still bind to
        // `app.RowList`.
        dataGridList.ItemsSource = app.RowList;
        var col = new DataGridTextColumn();
        var bindingPath = string.Format("[{0}]", hdr);
        col.Header = colHeader;
        col.MinWidth = 80;
        col.Width = width;
        col.SortMemberPath = bindingPath;
        var binding = new Binding(bindingPath);
        binding.ValidatesOnDataErrors = true;
        col.Binding = binding;
        dataGridList.Columns.Add(col);
        // Records the `DisplayIndex` the new column holds after being added, so a later
        // `createColumns` places it in the same position.
        m_broadcast_columns[hdr] = string.Format("{0},{1}", col.MinWidth, col.DisplayIndex);
      }
      else
      {
        foreach (var col in dataGridList.Columns)
        {
          if (col.Header.ToString() == colHeader)
          {
            dataGridList.Columns.Remove(col);
            // The loop breaks right after `Remove`, so the collection is not enumerated again
            // after it changes.
            break;
          }
        }
        m_broadcast_columns.Remove(hdr);
      }
      IsViewSaved = false;
    }

    /// <summary>
    /// Rebuilds every column from `m_broadcast_columns`, sorted by the saved display index and
    /// using the saved minimum width. For example, {"BID":"80,4", "PRODUCT":"80,0"} yields PRODUCT
    /// then BID. Each entry must hold two integers separated by a comma, or `int.Parse` throws.
    /// </summary>
    void createColumns()
    {
      dataGridList.ItemsSource = app.RowList;
      var orderedColumns = new KeyValuePair<string, int>[m_broadcast_columns.Count];
      // Need to rearrange the columns based on saved indices; stale or repeated indices keep their order.
      int index = 0;
      foreach (var column_set in m_broadcast_columns.OrderBy(column => int.Parse(column.Value.Split(',')[1])))
      {
        int size = int.Parse(column_set.Value.Split(',')[0]);
        orderedColumns[index++] = new KeyValuePair<string, int>(column_set.Key, size);
      }

      foreach (var pair in orderedColumns)
      {
        var hdr = pair.Key;
        DataGridLengthConverter converter = new DataGridLengthConverter();
        var width = (DataGridLength)converter.ConvertFromString("*");
        var col = new DataGridTextColumn();
        var bindingPath = string.Format("[{0}]", hdr);
        col.Header = hdr.Replace("_", "__");
        col.MinWidth = pair.Value;
        col.Width = width;
        col.SortMemberPath = bindingPath;
        var binding = new Binding(bindingPath);
        binding.ValidatesOnDataErrors = true;
        col.Binding = binding;
        dataGridList.Columns.Add(col);
      }
    }
    
    internal IEnumerable<string> dataHeaders() 
    { 
      // Field names come back in collection order, which can differ from the on-screen order after
      // columns are dragged.
      return dataGridList.Columns.Select(col => col.Header.ToString().Replace("__","_"));
    }

    /// <summary>
    /// Writes each column's field name with "minWidth,displayIndex", so the next start restores
    /// both order and width. Any exception is logged and the save is abandoned.
    /// </summary>
    internal void saveView()
    {
      try
      {
        // Do nothing if the view was already saved.
        if (IsViewSaved) return;
        logger.Info("Saving Column state for next run");

        // Deleting and recreating the key removes entries for columns that are no longer shown.
        Registry.CurrentUser.DeleteSubKey(BQ_COL_REGKEY);
        using RegistryKey rKeyUrl = Registry.CurrentUser.CreateSubKey(BQ_COL_REGKEY);
        foreach (DataGridTextColumn col in dataGridList.Columns)
          rKeyUrl.SetValue(col.Header.ToString().Replace("__","_"),
                           string.Format("{0},{1}", col.MinWidth, col.DisplayIndex));
      }
      catch (Exception ex)
      {
        logger.Error(ex.Message);
      }
    }
    
    void saveViewClick(object sender, RoutedEventArgs e) { saveView(); }

    /// <summary>
    /// Returns to the default column set and redraws the grid. The field menu is resynced to match,
    /// and the result is marked unsaved.
    /// </summary>
    void resetViewClick(object sender, RoutedEventArgs e)
    {
      dataGridList.Columns.Clear();
      m_broadcast_columns.Clear();
      getDefaultMinWidths();
      foreach (MenuItem item in fieldSelector.Items)
      {
        // Handlers are detached while the check marks are set, so `addRemCol` does not add or
        // remove columns on top of the rebuild.
        item.Checked -= addRemCol;
        item.Unchecked -= addRemCol;
        item.IsChecked = m_broadcast_columns.ContainsKey(item.Header.ToString().Replace("__","_"));
        item.Checked += addRemCol;
        item.Unchecked += addRemCol;
      }
      createColumns();
      IsViewSaved = false;
    }
    
    void pauseButtonClick(object sender, RoutedEventArgs e)
    {
      // The paused flag lives on `App`; this only toggles it and relabels the button.
      app.isPaused = !app.isPaused;
      updatePauseButtonText();
    }
    
    void updatePauseButtonText()
    {
      pauseButton.Content = app.isPaused ? "RESUME" : "PAUSE";
    }

    /// <summary>
    /// Shows a save dialog that starts in the last data folder and stores the chosen file's folder
    /// for next time. For example, "C:\data\savetopiclist.txt" stores "C:\data".
    /// </summary>
    string makeSavePath()
    {
      var saveFile = new Microsoft.Win32.SaveFileDialog();
      saveFile.Filter = "Text documents (.txt)|*.txt";
      saveFile.Title = "Save as Text File";
      saveFile.FileName = "savetopiclist";
      saveFile.DefaultExt = ".txt";

      saveFile.InitialDirectory = readRegistry(DAT_PATH_REGKEY, 1).Count == 0 ?
        AppDomain.CurrentDomain.BaseDirectory : readRegistry(DAT_PATH_REGKEY, 1)[0].Value;
      saveFile.ShowDialog();

      var sfPath = saveFile.FileName;
      var savepath = sfPath.Substring(0, sfPath.LastIndexOf('\\'));
      writeRegistry(DAT_PATH_REGKEY, savepath, 1);

      return sfPath;
    }

    void canExecSave(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e) 
    {
      // Saving is offered only when there are subscriptions to write.
      e.CanExecute = app.Subscriptions.Count > 0;
    }

    void fileSave(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      try {
        app.save(makeSavePath(), false);
      }
      catch(Exception ex) { logger.Error(ex.Message); }
    }
    
    void fileSaveWithData(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      try { app.save(makeSavePath(), true); }
      catch(Exception ex) { logger.Error(ex.Message); }
    }
    
    void canExecOpen(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e) 
    {
      // The null check comes first, so opening stays disabled until a consumer exists and reports
      // that it is logged in.
      e.CanExecute = app.mConsumer != null && app.mConsumer.LoggedIn == true;
    }

    /// <summary>
    /// Same folder handling as `makeSavePath`, but for choosing a topic file to load.
    /// </summary>
    string getDataFilePath()
    {
      var dlg = new Microsoft.Win32.OpenFileDialog();
      dlg.Filter = "Text documents (.txt)|*.txt";
      dlg.Title = "Select the file to load tickers from";
      dlg.FileName = "savetopiclist";
      dlg.DefaultExt = ".txt";

      dlg.InitialDirectory = readRegistry(DAT_PATH_REGKEY, 1).Count == 0 ?
        AppDomain.CurrentDomain.BaseDirectory : readRegistry(DAT_PATH_REGKEY, 1)[0].Value;
      dlg.ShowDialog();

      var dataFilePath = dlg.FileName;
      var dataFileDir = dataFilePath.Substring(0, dataFilePath.LastIndexOf('\\'));
      writeRegistry(DAT_PATH_REGKEY, dataFileDir, 1);

      return dataFilePath;
    }
    
    void fileOpen(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      try 
      {
        app.loadTopics(getDataFilePath());
        if (dataGridList.Columns.Count == 0)
        {
          // Loading topics into an empty grid needs the columns that `requestButtonClick` would
          // otherwise create.
          createColumns();
        }
      }
      catch(Exception ex) { logger.Error(ex.Message); }
    }

    void appExit(object sender, RoutedEventArgs e) 
    {
      app.Shutdown();
    }

    void columnReordered(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
      // A drag changes `DisplayIndex` values, so the layout needs saving again.
      IsViewSaved = false;
    }

    /// <summary>
    /// Bindings and the item source are released before `GC.Collect`, so the grid no longer holds
    /// the rows.
    /// </summary>
    void freeDataGridMemory() 
    { 
      BindingOperations.ClearAllBindings(dataGridList);
      dataGridList.ItemsSource = null;
      GC.Collect();
    }

    #region Private data
    private static Logger logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Registry paths are relative to HKEY_CURRENT_USER.
    /// </summary>
    private const string OTP_PATH_REGKEY = @"BQList\otpFilePath";
    private const string DAT_PATH_REGKEY = @"BQList\datFilePath";
    private const string URI_COMBOBOX_REGKEY = @"BQList\uriComboBox";
    private const string TOPIC_COMBOBOX_REGKEY = @"BQList\topicComboBox";
    private const string BQ_COL_REGKEY = @"BQList\broadcastColumns";
    /// <summary>
    /// Maximum entries kept in the address and topic history lists.
    /// </summary>
    private const int URI_COMBOBOX_MAX_REGISTRY = 12;
    private const int TOPIC_COMBOBOX_MAX_REGISTRY = 20;
    /// <summary>
    /// Field name, with single underscores, mapped to "minWidth,displayIndex". It holds exactly the
    /// columns the current view should show.
    /// </summary>
    private Dictionary<string, string> m_broadcast_columns;
    /// <summary>
    /// Read-only, and its order gives the default display index of each field.
    /// </summary>
    readonly IList<String> DEFAULT_BQ_FIELDS = new ReadOnlyCollection<String>(new List<String>{"PRODUCT",
                                                                                      "SECURITY_TYPE",
                                                                                      "VENDOR_SYMBOL",
                                                                                      "ISO_CODE",
                                                                                      "BID",
                                                                                      "BID_TS",
                                                                                      "ASK",
                                                                                      "ASK_TS",
                                                                                      "LAST_PRICE",
                                                                                      "LAST_TS",
                                                                                      "PREV_CLOSE",
                                                                                      "EXPIRATION_DATE",
                                                                                      "PRICE_CURRENCY"});
    /// <summary>
    /// False after any column change; `saveView` writes only while it is false.
    /// </summary>
    private bool IsViewSaved { get; set; }
    App app;
    #endregion Private data

    #region Private classes
    /// <summary>
    /// One-way converter that reads the key given as `parameter` from a row dictionary, returning
    /// `App.DEFAULT_FIELD_VAL` when the row lacks that field.
    /// </summary>
    private class FieldConverter : System.Windows.Data.IValueConverter
    {
      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
        var data_item = value as Dictionary<string, string>;
        var key = parameter as string;
        if (!data_item.ContainsKey(key)) return App.DEFAULT_FIELD_VAL;
        return data_item[key];
      }
      public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      { throw new NotSupportedException(); }
    }
    #endregion Private classes
  }
}
