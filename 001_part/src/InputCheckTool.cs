/*
 * Static Tab-key focus cycling for UI fields, plus a text-length helper. TabCutPitchOnInit stores
 * the current EventSystem and a map from order index to GameObject, then selects key 0;
 * TabCutPitchOn, called every frame, moves the selection to the key after the currently selected
 * object, wrapping back to 0. Keys must run from 0 to Count-1 without gaps for the cycle to reach
 * every field.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

/// <summary>
/// 输入检测工具
/// </summary>
public static class InputCheckTool
{
    //面板各输入框自动选中时按键，顺序为递增的0、1、2、3...，未实现取消该事件监听工具
    public static Dictionary<int, GameObject> switchableCollection;
    public static EventSystem tabEventSystem;                               //当前的UI事件系统
    public static int index;                                                //对接的UI物体的下标，默认为0，会自动加一来切换需要被选中的UI物体

    /// <summary>  
    /// 用于初始化将要用于自动聚焦UI输入框的键值对容器。 
    /// </summary>  
    ///<param name="dicObj">键值对容器，顺序为递增的0、1、2、3...</param>  
    public static void TabCutPitchOnInit(Dictionary<int, GameObject> dicObj)
    {
        //获取当前激活的GameObject，绑定自动聚焦的对象
        tabEventSystem = EventSystem.current;
        switchableCollection = dicObj;
        index = 0;
        // Without a key 0, TryGetValue yields null and the selection is cleared.
        switchableCollection.TryGetValue(index, out GameObject firstInputFieldGO);
        //获得selectable第一个对象,由Unity官方手册语句引申出的拿到【被选中的对象】
        tabEventSystem.SetSelectedGameObject(firstInputFieldGO, new BaseEventData(tabEventSystem));//确定该EventSystem
    }

    /// <summary>  
    /// Tab键监测方法，用于置于Update方法加载。 
    /// </summary>  
    public static void TabCutPitchOn()
    {
        //检测Tab键被按下后，获取该Tab键所属UI对象，获取下一个键值对的GameObject并使其获取焦点
        //是否连接Tab检测的进程默认打开,选中者存在
        if (tabEventSystem.currentSelectedGameObject != null
            && Input.GetKeyDown(KeyCode.Tab))
        {
            //拿到被"Tab"按下的那个UI组件（InputField，Dropdown。。），user上一个被选中的对象
            GameObject selectablePrevious = tabEventSystem.currentSelectedGameObject;
            //遍历容器内的键值对，找到selectablePrevious所在的键，其键加一即为下个需要被获取焦点的UI物体下标
            foreach (KeyValuePair<int, GameObject> pair in switchableCollection)
            {
                // Example with keys 0, 1, 2: leaving key 1 gives index 2; leaving key 2 gives 3,
                // which equals Count and wraps to 0. If the selected object is not in the map,
                // index keeps its last value.
                if (pair.Value == selectablePrevious)
                {
                    //Switch的值从字典获取，需要跟字典开始的键“0”一致
                    index = pair.Key + 1;
                    //若该物体为键值对中最后一位，则回到第一位
                    if (index != switchableCollection.Count) break;
                    index = 0;
                    break;
                }
            }
            // A missing key yields null, which clears the selection.
            switchableCollection.TryGetValue(index, out GameObject nextInputFieldGO);
            //获得selectable下一个对象
            //选中系统去使其由系统对象返回值作为基础拿到Inspector表设置
            tabEventSystem.SetSelectedGameObject(nextInputFieldGO, new BaseEventData(tabEventSystem));//确定该EventSystem
        }
    }

    /// <summary>  
    /// 用于控制InputField输入长度。 
    /// </summary>
    /// <param name="maxLength">限制长度，由调用方法方提供，能确定UI显示.</param>
    /// <param name="input">用于判断的字符串.</param> 
    /// <returns>经过限制的字符串.</returns>  
    public static string SetTextlength(int maxLength, string input)
    {
        //如果当前输入的长度大于maxLength，截取子字符串，否则直接返回输入值
        if (input.Length > maxLength)
        {
            // Cuts the text to maxLength characters first; the 15-char line break is applied after.
            input = input.Substring(0, maxLength);
        }

        //如果当前输入的长度超出15个字符，则在第15个字符后插入换行符
        if (input.Length > 15)
        {
            // Example: maxLength 20 and a 25-character input become 20 characters, then 15
            // characters, a newline and 5 more, so the result can be longer than maxLength; a null
            // input throws at the first Length check.
            input = input.Insert(15, System.Environment.NewLine);
        }

        return input;
    }
}
