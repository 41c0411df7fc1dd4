/*
 * Wraps file access under one root folder as a single shared instance. Init must run first: it
 * records the root, and every other method builds its path by combining that root with a relative
 * name. Readers and writers are layered on the two stream methods, with UTF-8 as the default
 * encoding.
 */
namespace EasyCore;
using System.Text;

public class LocalFileStore
{
    private static LocalFileStore? _instance;

    public static LocalFileStore Instance()
    {
        // The first call creates the instance; every later call returns that same object.
        return _instance ?? (_instance = new LocalFileStore());
    }

    /// <summary>
    /// Stays empty until Init runs, so before then Path.Combine returns names unchanged and they
    /// resolve against the current working directory.
    /// </summary>
    protected string _pathRoot = "";

    private LocalFileStore()
    {
    }

    /// <summary>
    /// Must call
    /// </summary>
    public void Init(string pathRoot)
    {
        // Directory.CreateDirectory also creates any missing parents, so a root that does not
        // exist yet is created together with the two subfolders.
        _pathRoot = pathRoot;
        string PathEasyWeather = FilePath("EasyWeather");
        if(!Directory.Exists(PathEasyWeather))
            Directory.CreateDirectory(PathEasyWeather);
        string flightTrackFolder = FilePath("FlightTracks");
        if(!Directory.Exists(flightTrackFolder))
            Directory.CreateDirectory(flightTrackFolder);
    }
    
    public IEnumerable<string> EnumerateMatchingFiles(string matchPattern, string subDir = "", bool returnFullPath = false)
    {
        // With the default subDir of "" the root itself is searched. The sort uses the default
        // string comparer on full paths.
        IEnumerable<string> fileList = Directory.EnumerateFiles(Path.Combine(_pathRoot, subDir), matchPattern).OrderBy(s=>s);
        // Returns the deferred sequence, so the directory is only read when the caller iterates.
        if (returnFullPath) return fileList;
        List<string> pureFileNames = [];
        if(fileList is not null)
            foreach(string filePath in fileList)
                pureFileNames.Add(Path.GetFileName(filePath));
        return pureFileNames;
    }
    
    public FileStream GetOutputFileStream(string fileNameWithExtension)
    {
        // FileMode.Create truncates an existing file to zero length rather than appending to it.
        return new FileStream(Path.Combine(_pathRoot, fileNameWithExtension), FileMode.Create, FileAccess.Write);
    }
    public FileStream GetInputFileStream(string fileNameWithExtension)
    {
        return new FileStream(Path.Combine(_pathRoot, fileNameWithExtension), FileMode.Open, FileAccess.Read);
    }
    public BinaryReader GetBinaryReader(string fileNameWithExtension, Encoding encoding)
    {
        // The reader wraps the stream it opens, so disposing the reader closes the file.
        return new BinaryReader(GetInputFileStream(fileNameWithExtension), encoding);
    }
    public BinaryReader GetBinaryReader(string fileNameWithExtension)
    {
        return GetBinaryReader(fileNameWithExtension, Encoding.UTF8);
    }
    public BinaryWriter GetBinaryWriter(string fileNameWithExtension, Encoding encoding)
    {
        return new BinaryWriter(GetOutputFileStream(fileNameWithExtension), encoding);
    }
    public BinaryWriter GetBinaryWriter(string fileNameWithExtension)
    {
        return GetBinaryWriter(fileNameWithExtension, Encoding.UTF8);
    }
    
    /// <summary>
    /// Tests if the file exists in the root directory.
    /// </summary>
    /// <param name="fileName">File name to test</param>
    /// <returns>Returns True if the file exists, false otherwise</returns>
    public bool FileExists(string fileName)
    {
        return File.Exists(Path.Combine(_pathRoot, fileName));
    }

    public void DeleteFile(string fileNameWithExtension)
    {
        // File.Delete does not throw when the file is already absent.
        File.Delete(Path.Combine(_pathRoot, fileNameWithExtension));
    }
    
    public string FilePath(string fileName)
    {
        return Path.Combine(_pathRoot, fileName);
    }
}
