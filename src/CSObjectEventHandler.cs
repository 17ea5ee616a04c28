/// <summary>
/// An event carrying one object (ComboBoxControl raises it with the chosen item).
/// </summary>
public delegate void CSObjectEventHandler(object o);
