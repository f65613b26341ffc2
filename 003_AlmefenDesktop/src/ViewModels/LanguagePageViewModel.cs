/*
 * Offers three fixed interface languages, preselects the stored one and, on save, writes the
 * chosen code back to the preferences store and tells the user a restart is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Almefen.Application.Contracts;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
namespace Almefen.Desktop.ViewModels;public sealed class LanguageChoice{public string Code{get;set;}=string.Empty;public string Name{get;set;}=string.Empty;}
public sealed class LanguagePageViewModel:PageViewModel{string status=string.Empty;public IReadOnlyList<LanguageChoice> Languages{get;}=[new(){Code="fr",Name="Français"},new(){Code="ar",Name="العربية"},new(){Code="en",Name="English (preview)"}];public LanguageChoice? Selected{get;set;}public string Status{get=>status;private set=>SetProperty(ref status,value);}public ICommand SaveCommand{get;}
/// <summary>
/// First throws if the stored code is none of the three listed. Save loads the preferences again
/// and changes only Language, so other stored settings are kept.
/// </summary>
public LanguagePageViewModel(NavigationRoute route,IInterfacePreferencesStore store,IAppLogger logger):base(route){var code=store.Load().Language;Selected=Languages.First(l=>l.Code==code);SaveCommand=new RelayCommand(p=>{try{var preferences=store.Load();preferences.Language=Selected!.Code;store.Save(preferences);Status=Text.Get("LanguageRestart");}catch(Exception e){Status=CatalogUi.Failure(logger,e);}},p=>Selected is not null);}
}
