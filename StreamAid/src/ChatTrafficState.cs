/// <summary>Chat Relay's traffic lamp: its level and the text shown beside it.</summary>
internal struct ChatTrafficState {
    /// <summary>
    /// Assigning the struct copies Level and Text together.
    /// </summary>
    public int Level;
    public string Text;
}
