/*
 * Lets the user pick a VRM file with a button and shows the loaded avatar in a RawImage. The image
 * is hidden while loading. On success the avatar gets the AvatarShowController animator from the
 * asset bundle, and the camera named SelectAvatarShowCamera renders into a fresh RenderTexture
 * that the image displays.
 */
using UnityEngine;
using UniGLTF;
using Newtonsoft.Json;
using UnityEngine.UI;
using System;
using System.IO;
using VRMShaders;

public class LoadVrmFromByteTest : MonoBehaviour
{
    [SerializeField] private RawImage selectAvatarShowImg;
    [SerializeField] private Button selectVrmFileBtn;

    private void Start()
    {
        selectAvatarShowImg.gameObject.SetActive(false);

        selectVrmFileBtn.onClick.AddListener(OpenVrmFileAndLoadAsync);
    }

    private async void OpenVrmFileAndLoadAsync()
    {
        selectAvatarShowImg.gameObject.SetActive(false);
        // A null result leaves the image hidden and changes nothing else.
        GameObject avatar = await FileManager.OpenExistVRMFileWithPath();

        if (avatar != null)
        {
            avatar.GetComponent<Animator>().runtimeAnimatorController = SingletonMonobehaviour<AssetBundleController>.GetInstance().LoadRes<RuntimeAnimatorController>("animator", "AvatarShowController");

            // Each load creates a new 416x500 texture with a 24-bit depth buffer and releases the
            // one the previous load made.
            if (selectAvatarShowImg.texture is RenderTexture previous)
                previous.Release();
            RenderTexture renderTexture = new RenderTexture(416, 500, 24);
            renderTexture.Create();
            selectAvatarShowImg.texture = renderTexture;

            // GameObject.Find only sees active objects, so that camera must exist and be active
            // when a load succeeds.
            Camera camera = GameObject.Find("SelectAvatarShowCamera").GetComponent<Camera>();
            camera.targetTexture = renderTexture;
            selectAvatarShowImg.gameObject.SetActive(true);
        }
    }
}
