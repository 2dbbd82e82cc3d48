using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DORTEVO.Core.Api;
using DORTEVO.Core.Models;

namespace DORTEVO.Core.ViewModels;

/// <summary>Which side page the window is on.</summary>
public enum Page { Home, Locations, Account, Settings }

/// <summary>Which level the locations page is drilled to.</summary>
public enum LocationLevel { Countries, Country, City }
