/*
 * Drives an update prompt panel: after the check view, one of two confirm views replaces it, and
 * the answer either starts the in-app download with a progress slider and counter, launches an
 * external version downloader and quits, or just quits. Init reads the task count from a
 * DownloadController on the same GameObject and runs only through ShowComfirmLine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public class DownloadPanel : MonoBehaviour
{
    [SerializeField]
    private GameObject comfirmLineImage;
    [SerializeField]
    private GameObject checkLineImage;
    [SerializeField]
    private GameObject comfirmLineForVersionImage;
    [SerializeField]
    private GameObject downloaderFail; //版本控制程序执行失败执行窗口

    public Text currentText;//已退出程序版本控制使用
    public Slider currentSlider;
    public UpdateDownload updateDownload;

    /// <summary>
    /// 已退出程序版本控制使用
    /// </summary>
    private DownloadController downloadController;
    public Text downloadProgressText;//已退出程序版本控制使用

    private void Init()
    {
        downloadController = GetComponent<DownloadController>();
        // The counter starts at 1 of the total, for example "1 / 5" when there are five tasks.
        currentText.text = "1 / " + downloadController.taskCount.ToString();
    }

    public void ShowComfirmLine()
    {
        Init();
        // Sleep blocks the calling thread, here for 500 ms, before the views swap; the version
        // variant waits 1500 ms.
        Thread.Sleep(500);
        checkLineImage.SetActive(false);
        comfirmLineImage.SetActive(true);
    }

    public void ShowComfirmLineForVersion()
    {
        Thread.Sleep(1500);
        checkLineImage.SetActive(false);
        comfirmLineForVersionImage.SetActive(true);
    }

    public void OnYesButton()
    {
        comfirmLineImage.SetActive(false);
        currentSlider.gameObject.SetActive(true);
        currentText.gameObject.SetActive(true);
        updateDownload.ExecuteDownload();
    }

    public void OnYesButtonForVersion()
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TallaRo_Data", "VersionManager", "version_downloader_win.exe");

        // 检查程序是否可用
        if (!File.Exists(path))
        {
            // When the executable is missing, the failure window is shown and the app stays open.
            downloaderFail.SetActive(true);
            return;
        }
        // 执行程序
        Process.Start(path);
        // Process.Start does not wait, so the external tool keeps running while the app quits.
        Application.Quit();
    }

    public void OnNoButton()
    {
        Application.Quit();
    }
}
