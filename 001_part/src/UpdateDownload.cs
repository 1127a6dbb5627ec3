/*
 * Checks at startup whether the local build and its streaming-asset bundles match the server, and
 * queues downloads for whatever differs. Start first compares the last version number in a local
 * JSON record with the online record; a missing record or a different number hands control to the
 * panel's version prompt. When the versions match, it compares a serialized name-to-value
 * dictionary read from disk with the one on the server, registers a task for each new or changed
 * bundle, deletes files the server no longer lists, and asks the panel to confirm. ExecuteDownload
 * then hooks this class's callbacks into DownloadController; each finished request starts the next
 * one, and the end callback saves the asset list and notifies GameController.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Aliyun.OSS;
using UnityEngine.Networking;

/// <summary>
/// One entry of the version record JSON; only versionNumber of the last entry in each list is ever
/// compared.
/// </summary>
public class VersionData
{
    public string date;
    public string versionNumber;
    }

/// <summary>
/// Limits what BinaryFormatter may build from asset data to the types a Dictionary&lt;string,
/// string&gt; graph needs: the dictionary, its key-value pairs and their array, strings, and string
/// equality comparers from the core library assembly. Any other type name throws
/// SerializationException, which aborts the Deserialize call.
/// </summary>
class AssetDataBinder : SerializationBinder
{
    public override Type BindToType(string assemblyName, string typeName)
    {
        // Type.GetType returns null for a name it cannot resolve; null matches none of the checks
        // below, so it reaches the throw.
        Type type = Type.GetType(typeName + ", " + assemblyName);
        // The comparer clause is needed because a serialized dictionary carries its key comparer
        // along with its entries.
        if (type == typeof(Dictionary<string, string>) || type == typeof(KeyValuePair<string, string>) || type == typeof(KeyValuePair<string, string>[]) || type == typeof(string)
            || (type != null && type.Assembly == typeof(string).Assembly && typeof(IEqualityComparer<string>).IsAssignableFrom(type)))
        {
            return type;
        }
        throw new SerializationException("Unexpected type in asset data: " + typeName);
    }
}

public class UpdateDownload : MonoBehaviour
{
    /// <summary>
    /// Filled from the local assetDatas.bin in Start; keys are bundle file names plus an
    /// "UploadDate" entry that is compared first.
    /// </summary>
    Dictionary<string, string> localAssetDataDict;
    DownloadPanel downloadPanel;
    /// <summary>
    /// Base URL for bundles; names are appended straight to it, so it must end with its own
    /// separator.
    /// </summary>
    public string assetBundleFilesDownloadPath;
    /// <summary>
    /// URL of the online version record, a JSON list of VersionData.
    /// </summary>
    public string versionFilesDownloadPath;

    string AssetDatasPath
    {
        get
        {
            return Application.streamingAssetsPath + "/assetDatas.bin";
        }
    }

    string AssetBundlePath
    {
        get
        {
            return Application.streamingAssetsPath;
        }
    }

    DownloadController downloadController;

    // Start is called before the first frame update
    IEnumerator Start()
    {
        // The panel gets a back-reference so its confirm button can call ExecuteDownload; the
        // controller is initialised before any task is registered.
        downloadPanel = GetComponent<DownloadPanel>();
        downloadPanel.updateDownload = this;
        downloadController = GetComponent<DownloadController>();
        downloadController.Init();

        // 版本对比
        string versionDataPath = AppDomain.CurrentDomain.BaseDirectory + "\\TallaRo_Data\\versionData.json";
        // A missing local version record is handled the same way as a version mismatch.
        if (!File.Exists(versionDataPath))
        {
            downloadPanel.ShowComfirmLineForVersion();
        }
        else
        {
            // Start runs as a coroutine, so each yield below waits for its request to finish
            // without blocking the frame.
            UnityWebRequest uwr = UnityWebRequest.Get(versionFilesDownloadPath);
            yield return uwr.SendWebRequest();
            // On a network error nothing is queued and GameController is not notified; the else
            // branch at the end only logs the error.
            if (uwr.error == null)
            {
                string json = uwr.downloadHandler.text;
                uwr.Dispose();
                string localJson = File.ReadAllText(versionDataPath);
                List<VersionData> newRecord = JsonConvert.DeserializeObject<List<VersionData>>(json);
                List<VersionData> localRecord = JsonConvert.DeserializeObject<List<VersionData>>(localJson);
                // Only the last entries are compared, e.g. local last "1.2" and online last "1.3"
                // go to the version prompt, while equal numbers continue to the asset check.
                if (!newRecord.Last().versionNumber.Equals(localRecord.Last().versionNumber))
                {
                    downloadPanel.ShowComfirmLineForVersion();
                }
                else
                {
                    // With no streaming-assets folder there is nothing to compare against, so
                    // every bundle the server lists is queued.
                    if (!Directory.Exists(Application.streamingAssetsPath))
                    {
                        uwr = UnityWebRequest.Get(assetBundleFilesDownloadPath + "assetDatas.bin");
                        yield return uwr.SendWebRequest();
                        if (uwr.error == null)
                        {
                            byte[] bytes = uwr.downloadHandler.data;
                            BinaryFormatter bf = new BinaryFormatter();
                            bf.Binder = new AssetDataBinder();
                            Dictionary<string, string> onlineAssetDataDict;
                            using (MemoryStream ms = new MemoryStream(bytes))
                            {
                                onlineAssetDataDict = (Dictionary<string, string>)bf.Deserialize(ms);
                            }
                            foreach (var kvPair in onlineAssetDataDict)
                            {
                                // "UploadDate" is a metadata entry, not a file, so it is never
                                // downloaded.
                                if (kvPair.Key != "UploadDate")
                                {
                                    downloadController.RegisterTask(assetBundleFilesDownloadPath + kvPair.Key, Application.streamingAssetsPath + "/" + kvPair.Key, 1);
                                }
                            }

                            // Registering tasks does not start them; downloading begins only once
                            // ExecuteDownload is called.
                            downloadPanel.ShowComfirmLine();
                        }
                        else
                        {
                            Debug.LogWarning(uwr.error);
                        }
                        uwr.Dispose();
                    }
                    else
                    {
                        // The folder exists, so look for a local asset list to diff against.
                        DirectoryInfo directory = new DirectoryInfo(Application.streamingAssetsPath);
                        List<FileInfo> fileInfoLocal = directory.GetFiles().ToList();
                        bool hasAssetDatas = false;
                        for (int i = 0; i < fileInfoLocal.Count; i++)
                        {
                            if (fileInfoLocal[i].Name == "assetDatas.bin")
                            {
                                BinaryFormatter bf = new BinaryFormatter();
                                bf.Binder = new AssetDataBinder();
                                using (FileStream file = new FileStream(AssetDatasPath, FileMode.Open))
                                {
                                    // AssetDatasPath points at the same file found in the loop, so
                                    // the dictionary read here describes the local folder.
                                    localAssetDataDict = (Dictionary<string, string>)bf.Deserialize(file);
                                    hasAssetDatas = true;
                                }
                                break;
                            }
                        }
                        if (hasAssetDatas)
                        {
                            uwr = UnityWebRequest.Get(assetBundleFilesDownloadPath + "assetDatas.bin");
                            yield return uwr.SendWebRequest();
                            if (uwr.error == null)
                            {
                                byte[] bytes = uwr.downloadHandler.data;
                                BinaryFormatter bf = new BinaryFormatter();
                                bf.Binder = new AssetDataBinder();
                                Dictionary<string, string> onlineAssetDataDict;
                                using (MemoryStream ms = new MemoryStream(bytes))
                                {
                                    onlineAssetDataDict = (Dictionary<string, string>)bf.Deserialize(ms);
                                }
                                // Matching upload dates mean nothing has changed, so the diff is
                                // skipped and GameController is told straight away.
                                if (localAssetDataDict["UploadDate"] == onlineAssetDataDict["UploadDate"])
                                {
                                    SingletonMonobehaviour<GameController>.GetInstance().UpdateDownloadCallback();
                                    // Yielding true only waits one frame; the coroutine then
                                    // resumes and reaches the Dispose below.
                                    yield return true;
                                }
                                else
                                {
                                    // Three-way diff, e.g. local {a:1, b:2, x:5} and online {a:1,
                                    // b:3, c:4}: b is queued because its value changed, x is
                                    // deleted because the server dropped it, and c is queued by
                                    // the next loop.
                                    foreach (var key in localAssetDataDict.Keys)
                                    {
                                        if (onlineAssetDataDict.ContainsKey(key))
                                        {
                                            if (key != "UploadDate" && localAssetDataDict[key] != onlineAssetDataDict[key])
                                            {
                                                downloadController.RegisterTask(assetBundleFilesDownloadPath + key, Application.streamingAssetsPath + "/" + key, 1);
                                            }
                                        }
                                        else
                                        {
                                            // Removes the local file for a name the server no
                                            // longer lists.
                                            File.Delete(Application.streamingAssetsPath + "/" + key);
                                        }
                                    }

                                    // Queues names that exist only online.
                                    foreach (var key in onlineAssetDataDict.Keys)
                                    {
                                        if (!localAssetDataDict.ContainsKey(key))
                                        {
                                            downloadController.RegisterTask(assetBundleFilesDownloadPath + key, Application.streamingAssetsPath + "/" + key, 1);
                                        }
                                    }

                                    downloadPanel.ShowComfirmLine();
                                }
                            }
                            else
                            {
                                Debug.LogWarning(uwr.error);
                            }
                            uwr.Dispose();
                        }
                        else
                        {
                            // Without a local asset list the folder cannot be diffed, so every
                            // file in it is deleted; walking backwards keeps Remove from shifting
                            // entries that are still to be visited.
                            for (int i = fileInfoLocal.Count - 1; i > -1; i--)
                            {
                                File.Delete(Application.streamingAssetsPath + "/" + fileInfoLocal[i].Name);
                                fileInfoLocal.Remove(fileInfoLocal[i]);
                            }
                            // After clearing the folder, this branch queues every listed bundle,
                            // as the no-folder branch does.
                            uwr = UnityWebRequest.Get(assetBundleFilesDownloadPath + "assetDatas.bin");
                            yield return uwr.SendWebRequest();
                            if (uwr.error == null)
                            {
                                byte[] bytes = uwr.downloadHandler.data;
                                BinaryFormatter bf = new BinaryFormatter();
                                bf.Binder = new AssetDataBinder();
                                Dictionary<string, string> onlineAssetDataDict;
                                using (MemoryStream ms = new MemoryStream(bytes))
                                {
                                    onlineAssetDataDict = (Dictionary<string, string>)bf.Deserialize(ms);
                                }
                                foreach (var assetName in onlineAssetDataDict.Keys)
                                {
                                    if (assetName != "UploadDate")
                                    {
                                        downloadController.RegisterTask(assetBundleFilesDownloadPath + assetName, Application.streamingAssetsPath + "/" + assetName, 1);
                                    }
                                }

                                downloadPanel.ShowComfirmLine();
                            }
                            else
                            {
                                Debug.LogWarning(uwr.error);
                            }
                            uwr.Dispose();
                        }
                    }
                }
            }
            else
            {
                Debug.LogWarning(uwr.error);
                uwr.Dispose();
            }
        }
    }

    /// <summary>
    /// Same location as the AssetDatasPath property, kept as a field for the end callbacks.
    /// </summary>
    string assetDatasPath = Application.streamingAssetsPath + "/assetDatas.bin";
    /// <summary>
    /// Per-request progress callback, e.g. downloadProgress 0.456 with task 3 of 10 shows "LOADING
    /// 45%" and "3 / 10".
    /// </summary>
    private void PrintProgressAndTaskNumber(UnityWebRequest unityWebRequest, int taskNumber)
    {
        downloadPanel.downloadProgressText.text = "LOADING " + ((int)(unityWebRequest.downloadProgress * 100)).ToString() + "%";
        downloadPanel.currentSlider.value = unityWebRequest.downloadProgress;
        downloadPanel.currentText.text = taskNumber.ToString() + " / " + downloadController.taskCount.ToString();
    }

    /// <summary>
    /// Runs when every task is done: the online asset list is written to disk so the next launch
    /// diffs against it. The request is sent without waiting, and GameController is notified right
    /// away.
    /// </summary>
    private void DownloadEndWithUwr()
    {
        UnityWebRequest uwr = UnityWebRequest.Get(assetBundleFilesDownloadPath + "assetDatas.bin");
        uwr.downloadHandler = new DownloadHandlerFile(assetDatasPath);
        uwr.SendWebRequest();
        SingletonMonobehaviour<GameController>.GetInstance().UpdateDownloadCallback();
    }

    /// <summary>
    /// Called as each request finishes: it frees one connection slot and asks the controller to
    /// start the next queued request with the same callbacks.
    /// </summary>
    private void DownloadByOnceEnd(UnityWebRequest unityWebRequest, int taskNumber)
    {
        downloadController.connectionCount--;
        downloadController.ExecuteRequest(downloadController.actionBySendingWithUwr, downloadController.actionByOnceEndWithUwr, true);
    }

    /// <summary>
    /// Called from the panel after the user confirms; it subscribes the UnityWebRequest callbacks,
    /// then starts the first request.
    /// </summary>
    public void ExecuteDownload()
    {
        downloadController.actionBySendingWithUwr += PrintProgressAndTaskNumber;
        downloadController.actionByEnd += DownloadEndWithUwr;
        downloadController.actionByOnceEndWithUwr += DownloadByOnceEnd;
        downloadController.ExecuteRequest(downloadController.actionBySendingWithUwr, downloadController.actionByOnceEndWithUwr, true);        
    }

    /// <summary>
    /// Fraction from 0 to 1 set by PrintProgress.
    /// </summary>
    float downloadPercentValue = 0;

    /// <summary>
    /// OSS progress handler using integer arithmetic, e.g. 512 of 2048 bytes gives 25, so the text
    /// reads "LOADING 25%" and the value is 0.25; progress moves in whole percents.
    /// </summary>
    private void PrintProgress(object sender, StreamTransferProgressArgs args)
    {
        downloadPercent = "LOADING " + (args.TransferredBytes * 100 / args.TotalBytes).ToString() + "%";
        downloadPercentValue = args.TransferredBytes * 100 / args.TotalBytes/100f;
    }

    /// <summary>
    /// OSS counterpart of DownloadByOnceEnd; it also passes PrintProgress so the next request
    /// reports its progress.
    /// </summary>
    private void ActionByOnceEndWithOss(OssObject ossObject, int taskNumber)
    {
        downloadController.connectionCount--;
        downloadController.ExecuteRequest(downloadController.actionBySendingWithOss, downloadController.actionByOnceEndWithOss, true, PrintProgress);
    }

    string taskNumber;

    /// <summary>
    /// Only stores the counter text, e.g. "3 / 10"; nothing is drawn here.
    /// </summary>
    private void ActionBySendingWithOss(OssObject ossObject, int taskNumber)
    {
        this.taskNumber = taskNumber.ToString() + " / " + downloadController.taskCount.ToString();
    }

    bool downloadEndWithOss;
    /// <summary>
    /// Only raises a flag; the closing work is done in FixedUpdate.
    /// </summary>
    private void DownloadEndWithOss()
    {
        downloadEndWithOss = true;
    }    

    bool startDownload;
    /// <summary>
    /// Once the OSS end flag is set, fetches the asset list into assetDatasPath, clears the flags
    /// so this runs once per completion, and notifies GameController.
    /// </summary>
    private void FixedUpdate()
    {
        if (downloadEndWithOss) 
        {
            UnityWebRequest uwr = UnityWebRequest.Get(assetBundleFilesDownloadPath + "assetDatas.txt");
            uwr.downloadHandler = new DownloadHandlerFile(assetDatasPath);

            uwr.SendWebRequest();
            downloadEndWithOss = false;
            startDownload = false;
            SingletonMonobehaviour<GameController>.GetInstance().UpdateDownloadCallback(); 
        }
    }

    /// <summary>
    /// Progress text built by PrintProgress for the OSS path.
    /// </summary>
    string downloadPercent;
}
