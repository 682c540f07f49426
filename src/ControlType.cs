// Where a car's steering and boost come from.
public enum ControlType {
    Touch,
    Keyboard,
    Gamepad,
    AI
}
