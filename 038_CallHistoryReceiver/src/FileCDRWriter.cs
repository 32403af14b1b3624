/*
 * Writes CDR text lines to files in a directory taken from CDR_LOGGING_PATH, or from the
 * application's log folder when that parameter is empty. Style 2 gives each call its own file; any
 * other style appends to one shared cdr.log, which is renamed aside once it reaches the size
 * limit. ReadConfig and UpdateConfigParam set the directory and limit under a lock. The caller
 * then uses Open, Write for each line and FlushAndClose. Open reports false while no directory
 * could be resolved.
 */
using ExtensionUtils;
using SOLLAVEX.Configuration;

namespace CallHistoryReceiver
{
  class FileCDRWriter : ICDRWriter
  {
    public string Name { get; private set; }
    /// <summary>
    /// Read only by UpdatePath, for its LogFolder, when no CDR path is configured.
    /// </summary>
    ApplicationConfiguration eo;


    public FileCDRWriter(ApplicationConfiguration applicationConfiguration)
    {
      eo = applicationConfiguration;
      // The 250 MB default stays until CDR_LOGGING_FILESIZE supplies a positive number.
      this._max_size_MB = 250;
    }

    public void ReadConfig(IPhoneSystem _phsys, int style)
    {
      lock (this)
      {
        LoggerNet.Log.Trace(" [CDR] Configuring file writer, style: {0}", style);

        _afile_per_call = style == 2;

        Name = $"FileWriter({style})";

        // UpdatePath is called even when the parameter is missing, so the log-folder fallback
        // applies. The size limit changes only when its parameter is present.
        String s = _phsys.GetParameterValue("CDR_LOGGING_PATH");
        UpdatePath(s);
        s = _phsys.GetParameterValue("CDR_LOGGING_FILESIZE");
        if (s != null)
        {
          UpdateMaxFileSize(s);
        }
      }
    }

    public void UpdateConfigParam(string name, string val)
    {
      // A null value keeps the current path and size. Names other than the two CDR parameters fall
      // through the switch unchanged.
      if (val == null)
        return;

      lock (this)
      {
        switch (name)
        {
          case "CDR_LOGGING_PATH":
            UpdatePath(val);
            break;

          case "CDR_LOGGING_FILESIZE":
            UpdateMaxFileSize(val);
            break;
        }
      }
    }

    /// <summary>
    /// Falls back to LogFolder\CDRLogs for an empty path. With no LogFolder either, it nulls _path,
    /// so Open fails until a path arrives. Exceptions from path resolution or directory creation
    /// reach the caller.
    /// </summary>
    private void UpdatePath(String path)
    {
      if (String.IsNullOrEmpty(path))
      {
        // file path is not set in PBX config:
        // Check if we have file logger data path configuration, otherwise disable logging
        String s = eo.LogFolder;
        if (String.IsNullOrEmpty(s))
        {
          LoggerNet.Log.Error("Can not determine where to save CDR records. Set CDR_LOGGING_PATH parameter");
          _path = null;
          return;
        }
        _path = Path.Combine(s, "CDRLogs");
      }
      else
        _path = path;

      // A relative configured path is resolved against the process's current directory.
      _path = Path.GetFullPath(_path);

      LoggerNet.Log.Trace(" [CDR] Path: '{0}'", _path);

      if (!Directory.Exists(_path))
      {
        Directory.CreateDirectory(_path);
      }
      LoggerNet.Log.Trace("CDR log is being written to '{0}'", _path);
    }

    private void UpdateMaxFileSize(string maxs)
    {
      if (!String.IsNullOrEmpty(maxs))
      {
        LoggerNet.Log.Trace(" [CDR] configured max file size: {0}", maxs);

        UInt32 max_val;
        // "100" sets 100 MB. "0", "-5" and "abc" all reset the limit to 250.
        if (UInt32.TryParse(maxs, out max_val) && max_val > 0u)
          _max_size_MB = max_val;
        else
          _max_size_MB = 250u;
        LoggerNet.Log.Trace(" [CDR] Max CDR file size is set to {0} MB", _max_size_MB);
      }
    }
    public bool Open(DateTime dateTime, int cid)
    {
      if (_path == null)
        return false;

      lock (this)
      {
        _stream = OpenFile(dateTime, cid);
      }

      return _stream != null;
    }

    public void Write(string line)
    {
      // Lines written while no stream is open are silently dropped.
      if (_stream != null)
        _stream.WriteLine(line);
    }

    public void FlushAndClose()
    {
      if (_stream != null)
      {
        _stream.Flush();
        _stream.Dispose();
        _stream = null;
      }
    }

    public void Shutdown()
    {
    }

    /// <summary>
    /// The shared name is cdr.log. The per-call name holds the call time, from two-digit year to
    /// seconds, followed by the call id.
    /// </summary>
    private StreamWriter OpenFile(DateTime dateTime, int cid)
    {
      String cdr_file_name = "cdr.log";

      if (_afile_per_call)
      {
        cdr_file_name = string.Format("cdr-{0:yyMMddHHmmss}.{1}.log", dateTime, cid);
      }

      String FilePath = null;

      try
      {
        FilePath = Path.Combine(_path, cdr_file_name);

        FileStream file = null;
        while (file == null)
        {
          LoggerNet.Log.Trace("[CDR] file writer: open/create file '{0}'", FilePath);
          // OpenOrCreate plus the seek to the end makes writes append. FileShare.Read lets other
          // processes read the file while it is open.
          file = File.Open(FilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);

          long size = file.Seek(0, SeekOrigin.End);

          // The default limit is 250 × 1024 × 1024 = 262,144,000 bytes. A shared file of that size
          // or larger is renamed, and the loop opens a fresh, empty cdr.log.
          if (!_afile_per_call && size >= (long)(_max_size_MB * 1024ul * 1024ul))
          {
            DateTime dt = DateTime.UtcNow;
            // The rotated name uses the current UTC time, not the call's time.
            String MovedFileName = Path.Combine(_path, string.Format("cdr-{0:yyMMddHHmmss}.log", dt));

            file.Dispose();
            file = null;

            try
            {
              File.Move(FilePath, MovedFileName);
            }
            catch
            {
              // generate different time stamp
              MovedFileName = Path.Combine(_path, string.Format("cdr-{0:yyMMddHHmmss}.log", dt.AddSeconds(1)));
              // If this second rename also throws, the outer catch logs it and Open returns false.
              File.Move(FilePath, MovedFileName);
            }
          }
        }
        // The StreamWriter takes over the FileStream, so disposing it in FlushAndClose also closes
        // the file.
        return new StreamWriter(file);
      }
      catch (Exception e)
      {
        LoggerNet.Log.Error("Failed to open/create file '{0}'. Exception: {1}", FilePath, e.ToString());
      }
      return null;
    }


    private UInt32 _max_size_MB;

    private StreamWriter _stream;
    private bool _afile_per_call;
    private String _path;
  }
}
