/*
 * Plain stand-in for the game's itemdatabase class, written from the mod's calls: the static d
 * and the public GameObject fields holding the prefabs. The mod looks the trailer and tow hook
 * fields up by name and visits every public GameObject field; the last three are further prefabs
 * of the stand-in's own. The host fills the fields; world objects are Instantiated from them.
 */
using UnityEngine;

public class itemdatabase : MonoBehaviour
{
    public static itemdatabase d;

    public GameObject gbus02Utanfuto;
    public GameObject gbus02UtanfutoFull;
    public GameObject gutanfuto;
    public GameObject gutanfutofull;
    public GameObject gtowinghook;
    public GameObject graklap;
    public GameObject gfelni;
    public GameObject ggumi;

    private void Awake()
    {
        d = this;
    }
}
