/*
 * Carries a battery reading, as a whole percentage and a voltage, as read-only values for an
 * event.
 */
namespace ZalmeVan.MauiConfigurator.Services;

public sealed class BratetoBatteryLevelEventArgs : EventArgs {
    public BratetoBatteryLevelEventArgs(int percentage, double voltage) {
        Percentage = percentage;
        Voltage = voltage;
    }

    public int Percentage { get; }

    public double Voltage { get; }
}
