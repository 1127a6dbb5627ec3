/*
 * On Awake, creates GameController, AssetBundleController and LuaController in that order, each on
 * a new GameObject named after it. Any controller whose GetInstance already returns an instance is
 * skipped.
 */
using UnityEngine;

/// <summary>
/// 初始化游戏相关内容
/// </summary>
public class EntranceOfGame : MonoBehaviour
{
    private void Awake()
    {
        //初始化GameController
        if(SingletonMonobehaviour<GameController>.GetInstance() == null)
        {
            var obj = new GameObject("GameController");
            obj.AddComponent<GameController>();
        }

        //初始化AssetBundleController
        if (SingletonMonobehaviour<AssetBundleController>.GetInstance() == null)
        {
            var obj = new GameObject("AssetBundleController");
            obj.AddComponent<AssetBundleController>();
        }

        //初始化LuaController
        if (SingletonMonobehaviour<LuaController>.GetInstance() == null)
        {
            var obj = new GameObject("LuaController");
            obj.AddComponent<LuaController>();
        }
    }
}
