namespace ValraRel
{
    /// <summary>
    /// Handles an event that carries a string, such as a message of the SerialPortWrapper.
    /// </summary>
    public delegate void StringEventHandler(object sender, string str);
}
