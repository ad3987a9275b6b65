/*
 * Models a certificate file on disk that can be backed up, restored, and written to report or
 * configuration XML. Backup copies the file into a destination directory. Restore moves any
 * existing file aside to a .bak name and copies it back from the backup; if that copy fails, it
 * falls back to an alternative directory, recording the outcome in Success, Comment, IsValid and
 * MovedToElsterDir. A certificate marked as a duplicate skips both operations and mirrors the
 * state of the certificate it duplicates.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterInternals;

namespace Lannetra.Components.ElsterDasi
{
  internal class SoftwareCertificate : Certificate
  {
    public override CertificateType Type { get { return CertificateType.Software; } }

    public int OrderId { get; private set; }

    public bool IsDuplicate { get; private set; }

    public bool IsValid { get; private set; }

    public bool MovedToElsterDir { get; private set; }

    public ICertificateProperties Info { get; set; }

    public void Backup(string destination)
    {
      if (IsDuplicate)
        return;

      // Only files that end in .pfx (compared case-sensitively under the current culture) and
      // exist at Path are copied. Anything else becomes invalid and is later dropped by
      // UpdateSoftwareCertificates.
      bool filenameValid = Name.EndsWith(".pfx", StringComparison.CurrentCulture);
      if (Path == null)
      {
        filenameValid = false;
        // A null Path is replaced by an empty string, so later Combine and SplitLongPath calls get
        // a non-null value.
        Path = string.Empty;
      }
      else if (!File.Exists(System.IO.Path.Combine(Path, Name)))
      {
        filenameValid = false;
      }

      if (!filenameValid)
      {
        IsValid = false;
        Comment = "Zertifikat nicht mehr vorhanden oder kann nicht kopiert werden.";
        Success = false;
        return;
      }

      Success = Copy(System.IO.Path.Combine(Path, Name), System.IO.Path.Combine(destination, Name));
    }

    public void Restore(string source, string alternativeDestination)
    {
      if (IsDuplicate)
        return;

      string path = System.IO.Path.Combine(Path, Name);

      if (File.Exists(path))
      {
        try
        {
          string backupFile = path + ".bak";
          // The existing file is kept as a .bak copy; any older .bak is deleted first because
          // File.Move fails when the target exists.
          if (File.Exists(backupFile))
          {
            File.Delete(backupFile);
          }
          File.Move(path, backupFile);
        }
        catch (Exception e)
        {
          if (e is UnauthorizedAccessException || e is IOException)
          {
            Comment = "Zertifikat ist schon vorhanden.";
            Success = false;
            return;
          }
        }
      }

      if (Copy(System.IO.Path.Combine(source, Name), path))
      {
        Comment = string.Empty;
        Success = true;
      }
      else
      {
        // When copying back to the original location fails, the backup is copied to the
        // alternative directory instead and Path is updated to point there.
        RestoreToAlternativeDir(source, alternativeDestination);
      }
    }

    public override XElement CreateForReport(string appIdentifier)
    {
      return
          new XElement("Certificate",
              new XAttribute("type", Type.GetBridgeName()),
              new XAttribute("id", OrderId.ToString(CultureInfo.InvariantCulture)),
              new XElement("Name", Name),
              new XElement("Path", SplitLongPath(Path)),
              Info == null ? null : new XElement("Info", Info.EscapedProperties),
              new XElement("Success", Convert.ToString(Success, CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture)),
              new XElement("Comment", Comment),
              new XElement("AppIdentifier", appIdentifier)
          );
    }

    public XElement CreateForConfig(int newId)
    {
      return
          new XElement(newId == 0 ? "HistoryItem" : string.Format(CultureInfo.CurrentCulture, "{0}{1}", "HistoryItem", newId - 1),
              Info == null ? null : new XAttribute("info", Info.EscapedProperties))
          {
              Value = System.IO.Path.Combine(Path, Name)
          };
    }

    public void AdaptIfDuplicate(SoftwareCertificate other)
    {
      IsDuplicate = true;
      // Status is copied from the first-loaded certificate, and Info is shared in whichever
      // direction one side is missing it.
      Path = other.Path;
      Comment = other.Comment;
      Success = other.Success;
      MovedToElsterDir = other.MovedToElsterDir;
      IsValid = other.IsValid;
      if (Info == null && other.Info != null)
      {
        Info = other.Info;
      }
      if (other.Info == null && Info != null)
      {
        other.Info = Info;
      }
    }

    public static SoftwareCertificate CreateFromReport(XElement certificate, string name)
    {
      string path = certificate.TryGetElementValue("Path");
      if (path == null)
      {
        Log.Warn("Software certificate info incomplete: no path given");
        return null;
      }
      string info = certificate.TryGetElementValue("Info");
      string id = certificate.TryGetAttributeValue("id");
      return new SoftwareCertificate
      {
        OrderId = id == null ? -1 : Convert.ToInt32(id),
        Name = name,
        Path = path,
        Info = info == null ? null : CertificateProperties.Create(info, true)
      };
    }

    public static SoftwareCertificate CreateFromConfig(XElement certificateNode)
    {
      string info = certificateNode.TryGetAttributeValue("info");
      return CreateFromConfig(certificateNode, info == null ? null : CertificateProperties.Create(info, true));
    }

    private SoftwareCertificate()
    {
      OrderId = -1;
      // New certificates start valid, with OrderId -1 meaning no id was given.
      IsValid = true;
    }

    private void RestoreToAlternativeDir(string pathFrom, string pathTo)
    {
      if (!Copy(System.IO.Path.Combine(pathFrom, Name), System.IO.Path.Combine(pathTo, Name)))
      {
        IsValid = false;
        Comment = "Zertifikat kann nicht kopiert werden";
        Success = false;
        return;
      }
      // Path now points at the alternative directory, which CreateForConfig will then store.
      Path = pathTo;
      MovedToElsterDir = true;
      Comment = "Neuer Speicherort ist im Daten-Pfad unter Elster\\Zertifikate";
      Success = true;
    }

    private static SoftwareCertificate CreateFromConfig(XElement certificateNode, ICertificateProperties info)
    {
      // The stored node value is a full file path, split here into directory and file name.
      string name = System.IO.Path.GetFileName(certificateNode.Value);
      string path = System.IO.Path.GetDirectoryName(certificateNode.Value);

      return new SoftwareCertificate { Name = name, Path = path, IsValid = true, Info = info };
    }
  }
}
