/*
 * Writes and deletes replay files under a Replay subfolder of the given data path, doing the disk
 * work on new threads so callers return at once. All three methods build the path the same way, as
 * dataPath/Replay/fileName.replay, so the file CreateReplayFile writes is the one ReplayFileExists
 * checks and DeleteReplayFile removes.
 */
using UnityEngine;
using System.IO;
using System.Threading;

public class FileUtil {
  public const string m_sReplayFolder = "Replay";
  public const string m_sReplayExtension = ".replay";

  //! @brief Create file io thread - thread cannot be started by itself in var const void (*f)(void*)
  public static void CreateReplayFile(string dataPath, string fileName, byte[] file) {
    // The anonymous delegate captures the three arguments so the new thread can call the
    // three-parameter worker; CreateReplayFile returns as soon as the thread starts, before any
    // bytes are written.
    ThreadStart tStart = delegate {
      CreateFileThread(dataPath, fileName, file);
    };
    Thread thread = new Thread(tStart);
    thread.Start();
  }

  //! @brief Create file io thread
  private static void CreateFileThread(object dataPath, object fileName, object file) {
    byte[] file1 = (byte[])file;
    string dataPath1 = (string)dataPath;
    string fileName1 = (string)fileName;

    // Creates the Replay folder on first use, since WriteAllBytes cannot create missing folders
    // itself.
    if(!Directory.Exists(dataPath1 + "/" + m_sReplayFolder)) {
      Directory.CreateDirectory(dataPath1 + "/" + m_sReplayFolder);
    }

    // Replaces any replay that already has the same name.
    File.WriteAllBytes(dataPath1 + "/" + m_sReplayFolder + "/" + fileName1 + m_sReplayExtension, file1);
  }

  //! @brief Delete
  public static void DeleteReplayFile(string dataPath, string fileName) {
    // The PlayerPrefs keys below are removed on the calling thread right after the worker starts,
    // whether or not a replay file exists.
    ThreadStart tStart = delegate {
      DeleteFileThread(dataPath, fileName);
    };
    Thread thread = new Thread(tStart);
    thread.Start();

    //Remove user specific webplayer data
    PlayerPrefs.DeleteKey("lastUsed_"+fileName);
    PlayerPrefs.DeleteKey("totalUsed_"+fileName);
  }

  //! @brief Delete file io thread
  private static void DeleteFileThread(object dataPath, object fileName) {
    string dataPath1 = (string)dataPath;
    string fileName1 = (string)fileName;

    // Deleting a name that has no file does nothing.
    if(ReplayFileExists(dataPath1, fileName1)) {
      File.Delete(dataPath1 + "/" + m_sReplayFolder + "/" + fileName1 + m_sReplayExtension);    
    }
  }

  //! @brief Check for file existence
  public static bool ReplayFileExists(string dataPath, string fileName) {
    return File.Exists(dataPath + "/" + m_sReplayFolder + "/" + fileName + m_sReplayExtension);
  }
}
