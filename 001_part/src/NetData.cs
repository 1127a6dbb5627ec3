/*
 * Server and download settings kept as an editor-created asset. NetController reads
 * serverIpAddress and serverPort from it to connect.
 */
using UnityEngine;

[CreateAssetMenu(menuName ="NetData")]
public class NetData : ScriptableObject{
    public string serverIpAddress;
    public int serverPort;
    public string appName;
    #region Photon
    public bool isPhotonServer;
    #endregion
    public string assetBundleFilesDownloadPath;
    public string versionFilesDownloadPath;
    public string endPoint;
    public string accessKeyId;
    public string accessKeySecret;
}
