/*
 * Converts messages to and from bytes. Bodies are UTF-8 JSON, and the type name goes ahead of the
 * body with a two-byte little-endian length. NetController builds each frame from EncodeName and
 * Encode. On receipt it reads the name with DecodeName and passes the remaining bytes to Decode,
 * which picks the type from that name.
 */
using UnityEngine;
using System;
using System.Text;
using Newtonsoft.Json;

public class MessageTranslator {
    public static byte[] Encode(OperationRequest operationRequest){
        string str = JsonConvert.SerializeObject(operationRequest);
        return Encoding.UTF8.GetBytes(str);
    }
    public static byte[] Encode(OperationResponse operationResponse){
        string str = JsonConvert.SerializeObject(operationResponse);
        return Encoding.UTF8.GetBytes(str);
    }
    public static byte[] Encode(EventData eventData){
        string str = JsonConvert.SerializeObject(eventData);
        return Encoding.UTF8.GetBytes(str);
    }
    /// <summary>
    /// The low byte comes first: a 9-byte name such as "EventData" gives 11 bytes that begin 9, 0.
    /// </summary>
    public static byte[] EncodeName(string protoName){
        byte[] nameBytes = Encoding.UTF8.GetBytes(protoName);
        ushort encodeLen = (ushort)nameBytes.Length;
        byte[] bytes = new byte[2 + encodeLen];
        bytes[0] = (byte)(encodeLen % 256);
        bytes[1] = (byte)(encodeLen / 256);
        Array.Copy(nameBytes, 0, bytes, 2, encodeLen);
        return bytes;
    }
    /// <summary>
    /// Any name other than the three listed returns null.
    /// </summary>
    public static MessageTranslator Decode(string protoName, byte[] bytes, int offset, int count){
        string str = Encoding.UTF8.GetString(bytes, offset, count);
        switch(protoName){
            case "EventData":
            return JsonConvert.DeserializeObject<EventData>(str);
            case "OperationRequest":
            return JsonConvert.DeserializeObject<OperationRequest>(str);
            case "OperationResponse":
            return JsonConvert.DeserializeObject<OperationResponse>(str);
        }
        return null;
    }
    /// <summary>
    /// count stays 0 and the result is empty when the header doesn't fit, when the length is zero
    /// or when the name runs past the array. Otherwise count covers the header plus the name.
    /// </summary>
    public static string DecodeName(byte[] bytes, int offset, out int count)
    {
        count = 0;
        if(offset + 2 > bytes.Length)
        return "";
        ushort len = (ushort)((bytes[offset+1] << 8) | bytes[offset]);
        if(len <= 0)
        return "";
        if(offset + 2 + len > bytes.Length){
            return "";
        }
        count = 2 + len;
        string name = Encoding.UTF8.GetString(bytes, offset + 2, len);
        return name;
    }
}
