/*
 * Reads the instance's JSON files, such as native.json and service-status.json, for the wizard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

internal static class NativeInstallPolicy
{
    /// <summary>
    /// A missing or unreadable file throws IOException, and text that is not a JSON object throws
    /// ArgumentException: the two that RefreshState catches.
    /// </summary>
    internal static Dictionary<string, object> Read(string path)
    {
        var value = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
        if (value == null) throw new ArgumentException("Le fichier n’est pas un objet JSON : " + path);
        return value;
    }
}
