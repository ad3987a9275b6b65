using System;
using System.IO;
using System.Xml.Linq;
using Lannetra.Components.Elster.TransmissionInterfaces;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.ElsterDasi
{
  /// <summary>
  /// Base for certificates that are backed up, restored and written to the report; Success starts
  /// true and Comment empty until an operation sets them.
  /// </summary>
  internal abstract class Certificate
  {
    private string _path;
    private string _originalPath;

    public abstract CertificateType Type { get; }

    public abstract XElement CreateForReport(string appIdentifier);

    public string Name { get; protected set; }

    public bool Success { get; protected set; }

    public string Comment { get; protected set; }

    public string Path
    {
      get { return _path; }
      // The first non-empty path set is kept as the original path, so AreEqual still matches after
      // a restore moves the certificate to another folder.
      protected internal set
      {
        if (string.IsNullOrEmpty(_path))
        {
          _originalPath = value;
        }
        _path = value;
      }
    }

    /// <summary>
    /// Checks whether two certificates are the same.
    /// </summary>
    /// <param name="a">First certificate.</param>
    /// <param name="b">Second certificate.</param>
    /// <returns>True, when the original paths combined with the names are the same (ignoring case).</returns>
    public static bool AreEqual(Certificate a, Certificate b)
    {
      if (a == null && b == null)
        return true;
      if (a == null)
        return false;
      if (b == null)
        return false;

      // Compares the first path a certificate had, not its current one, combined with its name.
      string certificateFile = System.IO.Path.Combine(a._originalPath, a.Name);
      string otherCertificateFile = System.IO.Path.Combine(b._originalPath, b.Name);
      return string.Equals(certificateFile, otherCertificateFile, StringComparison.OrdinalIgnoreCase);
    }

    protected static readonly Logger Log = LogManager.GetCurrentClassLogger();

    protected Certificate()
    {
      Success = true;
      Comment = string.Empty;
    }

    /// <summary>
    /// Copies a certificate if possible.
    /// </summary>
    /// <param name="filePathFrom">The complete path of the certificate file to copy from.</param>
    /// <param name="filePathTo">The full path to copy the certificate to if possible.</param>
    /// <returns>True, if the certificate could be copied.</returns>
    protected bool Copy(string filePathFrom, string filePathTo)
    {
      string pathTo = System.IO.Path.GetDirectoryName(filePathTo);
      try
      {
        if (!string.IsNullOrEmpty(pathTo) && !Directory.Exists(pathTo))
        {
          Directory.CreateDirectory(pathTo);
        }
        // File.Copy without overwrite fails with IOException when the target exists, which is
        // reported as "cannot copy".
        File.Copy(filePathFrom, filePathTo);
      }
      catch (Exception e)
      {
        // Only access and IO failures become a false result with a comment; any other exception
        // propagates.
        if (e is UnauthorizedAccessException || e is IOException)
        {
          Comment = "Zertifikat kann nicht kopiert werden";
          return false;
        }
        throw;
      }
      Comment = string.Empty;
      return true;
    }

    /// <summary>
    /// Inserts one line break after the first separator found at or past character 40, so the
    /// report column stays narrow; paths of 40 characters or fewer are returned unchanged.
    /// </summary>
    protected static string SplitLongPath(string path)
    {
      const int maxLineLength = 40;
      for (int index = maxLineLength; index < path.Length; index++)
      {
        switch (path[index])
        {
        case '/':
        case '\\':
        case '-':
        case '_':
        case ' ':
          // The break goes after the separator, e.g. "...\Zertifikate\x.pfx" breaks after the
          // backslash.
          index++;
          return path.Substring(0, index) + "\n" + path.Substring(index);
        }
      }
      return path;
    }
  }
}
