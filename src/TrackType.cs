// Surface type of a track part; the order indexes TrackDataContainer.trackData. DEFAULT is off the road.
public enum TrackType {
    DEFAULT,
    ASPHALT,
    GRAVEL,
    OFFROAD
}
