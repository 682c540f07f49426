/*
 * Asset listing a cup's name, description and its tracks in list order.
 */
using UnityEngine;
using System.Collections.Generic;

public class CupDef : ScriptableObject {

   
    public string cupName;
    public string description;
    public List<TrackDef> tracks = new List<TrackDef>();



}
