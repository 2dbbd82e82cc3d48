namespace DORTEVO.Core.ViewModels;

// A pin on the world map: a server plotted by its city, or where the device
// appears to be coming from.
public sealed record MapPin(double Latitude, double Longitude, string Label, bool IsServer);
