/*
 * Saves and deletes personal rename templates, builds the editors for the numbering format and the
 * text template, and lets the user give one variable a fixed text for the whole batch. Saving
 * checks the pattern, asks for a list name, then runs two background steps in order: the template
 * goes to the Sql resource, then its presentation goes to the Disk resource under the returned Id.
 * The presets are then reloaded. Per-variable texts live in _tokenTextOverrides, which
 * DescribeBlock reads and EditFormatVariable writes. ResultLine and SelectedCandidate choose the
 * sample file whose values the descriptions and the live result show.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using FusePlayer.Controls;
using FusePlayer.Services;
namespace FusePlayer.Dialogs;
internal sealed partial class RenameManagerDialog
{
 /// <summary>
 /// Validation runs on the raw editor text before any prompt, so a syntax error is reported in the
 /// summary and no name dialog opens.
 /// </summary>
 async Task SaveTemplateAsync(){
  var syntaxError=MediaRenameService.ValidateTemplate(Value("pattern"));
  if(syntaxError!=null){_summary.Text=L(syntaxError);return;}
  string pattern;MediaRenameTemplatePresentation presentation;
  try{
   var editorPattern=Value("pattern");
   var digits=TemplateNumberPresentation(true);
   var prefixes=TemplateNumberPrefixes(true);
   // The stored pattern is the captured form; the presentation also keeps the editor text, digits
   // and prefixes, so the editor can be rebuilt from it.
   pattern=MediaRenameService.CaptureNumberPresentation(editorPattern,digits,prefixes);
   presentation=new MediaRenameTemplatePresentation{Pattern=pattern,EditorPattern=editorPattern,Digits=digits,Prefixes=prefixes};
  }catch(ArgumentException error){_summary.Text=L(error.Message);return;}
  // Its Id, or null for a built-in preset, is what Save receives.
  var selected=_preset.SelectedItem as PresetChoice;
  // Le nom du modèle est un réglage interne : il ne doit jamais devenir le nom du fichier.
  var prompt=new Window{Title=L("Enregistrer le modèle de renommage"),Width=480,Height=260,ResizeMode=ResizeMode.NoResize};
  var panel=new StackPanel{Margin=new Thickness(18)};SecondaryWindowFrame.Attach(prompt,panel);
  panel.Children.Add(Label("Nom dans la liste des modèles",12));
  Hint(panel,"Ce libellé sert à retrouver le modèle. Il ne fait pas partie du nom des fichiers.");
  // The name is prefilled only for a personal template, one with an Id; built-in presets start
  // with an empty name.
  var input=new TextBox{Text=selected?.Id==null?"":selected.Name,MaxLength=80};
  input.SetResourceReference(StyleProperty,"SecondaryDialogTextBox");panel.Children.Add(input);
  var save=Button("Enregistrer","FuseAccentButton");panel.Children.Add(save);
  // A name made only of spaces keeps the prompt open and returns focus to the box instead of
  // closing it.
  save.Click+=delegate{if(input.Text.Trim().Length>=1&&input.Text.Trim().Length<=80){prompt.DialogResult=true;}else{input.Focus();}};
  prompt.Loaded+=delegate{input.Focus();input.SelectAll();};
  if(SecondaryWindowService.ShowDialog(prompt,this)!=true){return;}
  // The untrimmed text is passed on to Save.
  var templateName=input.Text;
  try{
   // The presentation step needs saved.Id, so it can only run after the template save returns.
   var saved=await BackgroundTaskScheduler.Shared.ScheduleAsync("rename.template.save",
    BackgroundWorkPriority.Visible,BackgroundResource.Sql,
    _=>Task.FromResult(MediaRenameTemplateStore.Save(selected?.Id,templateName,pattern)));
   var remembered=await BackgroundTaskScheduler.Shared.ScheduleAsync("rename.template.presentation.save",
    BackgroundWorkPriority.Visible,BackgroundResource.Disk,
    _=>Task.FromResult(MediaRenamePreferenceStore.SaveTemplatePresentation(saved.Id,presentation)));
   // Passing saved.Id reloads the list with the new or updated template selected.
   await LoadPresetsAsync(MediaRenamePreset.Custom,saved.Id);
   // A false result from the presentation save is reported but does not undo the saved template;
   // _closed stops writes to a dialog that has already closed.
   if(!remembered&&!_closed)_summary.Text=L("Modèle enregistré. La séparation des libellés n’a pas pu être mémorisée ; le format complet reste conservé.");
  }catch(Exception error){if(!_closed)_summary.Text=L("Enregistrement impossible : ")+error.Message;}
 }

 /// <summary>
 /// Only presets with an Id can be deleted. After confirmation the delete runs on the Sql resource
 /// and the list is reloaded with no selection.
 /// </summary>
 async Task DeleteTemplateAsync(){
  var choice=_preset.SelectedItem as PresetChoice;
  if(choice?.Id==null){_summary.Text=L("Sélectionnez d’abord un modèle personnel.");return;}
  var confirmed=SecondaryWindowService.ShowDialog(new ConfirmCloseDialog(L("Supprimer un modèle"),choice.Name,
   L("Les fichiers ne seront pas modifiés."),L("Supprimer"),false,true,false,false),this);
  if(confirmed!=true)return;
  try{
   await BackgroundTaskScheduler.Shared.ScheduleAsync("rename.template.delete",
    BackgroundWorkPriority.Visible,BackgroundResource.Sql,
    _=>{MediaRenameTemplateStore.Delete(choice.Id);return Task.CompletedTask;});
   await LoadPresetsAsync(MediaRenamePreset.Custom,null);
  }catch(Exception error){if(!_closed)_summary.Text=L("Suppression impossible : ")+error.Message;}
 }

 /// <summary>
 /// Example: "{Épisode:00}" loses its braces to give "Épisode:00", keeps "Épisode" before the
 /// colon, and becomes "Episode" and then "episode". Only É, é, è and â are folded.
 /// </summary>
 static string FormatKey(string syntax)=>syntax.Trim('{','}','%').Split(':')[0].Replace("É","E").Replace("é","e").Replace("è","e").Replace("â","a").ToLowerInvariant();

 /// <summary>
 /// The selected grid line is used if it is an included operation; otherwise the first such line is
 /// used, or null if there is none.
 /// </summary>
 PreviewLine? ResultLine=>_grid.SelectedItem is PreviewLine {Included:true,IsOperation:true} selectedLine?selectedLine:_grid.Items.OfType<PreviewLine>().FirstOrDefault(line=>line.Included&&line.IsOperation);
 /// <summary>
 /// Fallback order: the result line's source, then the first associated candidate, then the first
 /// non-associated one.
 /// </summary>
 MediaRenameCandidate? SelectedCandidate=>ResultLine?.Row.Source??_candidates.FirstOrDefault(item=>item.IsAssociated)??_candidates.FirstOrDefault(item=>!item.IsAssociated);

 /// <summary>
 /// An unknown key returns the syntax unchanged. An override text wins over the sample value and is
 /// shown without padding. For "{episode:000}" with sample value "7", the ":000" match formats it
 /// as "007", giving "Label · 007".
 /// </summary>
 string DescribeBlock(string syntax)
 {
  var key=FormatKey(syntax);var variable=FormatVariables.FirstOrDefault(item=>item.Key==key);if(variable is null)return syntax;
  var text=_tokenTextOverrides.GetValueOrDefault(key);
  if(text is null&&SelectedCandidate is {} item){
   text=MediaRenameService.TemplateValue(item,key);
   var decimalValue=Regex.Match(syntax,":(0+)");
   if(decimalValue.Success&&int.TryParse(text,out var number))text=number.ToString(decimalValue.Groups[1].Value);
  }
  return L(variable.Label)+(string.IsNullOrWhiteSpace(text)?" · "+L("non renseigné"):" · "+text);
 }
 /// <summary>
 /// Adds the "sequence" format field and the "numberName" field inside a disclosure; the hints
 /// explain how %name% and %num% combine.
 /// </summary>
 void AddNumberingFormat(Panel parent)
 {
  var advanced=Disclosure(parent,"Syntaxe avancée",true);
  Text(advanced,"sequence","Format de numérotation","%name% - %num%");
  _text["sequence"].FontFamily=new System.Windows.Media.FontFamily("Consolas");
  _text["sequence"].ToolTip=L("Saisissez %name% et %num% à l’endroit voulu, avec vos espaces et séparateurs.");
  var item=SelectedCandidate;
  // The default name is the candidate's series, else its title, else the folder name, else the
  // file name without extension; it is empty when there is no candidate.
  var sourceName=item is null?"":!string.IsNullOrWhiteSpace(item.Series)?item.Series:
   !string.IsNullOrWhiteSpace(item.Title)?item.Title:item.IsDirectory?Path.GetFileName(item.Path):Path.GetFileNameWithoutExtension(item.Path);
  Text(advanced,"numberName","Nom utilisé pour %name%",sourceName);
  _text["numberName"].ToolTip=L("Le même nom est utilisé pour tous les fichiers du lot. Ne saisissez ni le numéro ni l’extension.");
  Hint(advanced,"%name% reprend ce nom ; %num% est calculé avec Départ, Incrément et Chiffres. Placez-les librement dans le format.");
  Hint(advanced,"Exemple : format %name%%num%, nom E, départ 1 et 2 chiffres → E01, E02, E03… L’extension est conservée automatiquement.");
 }

 /// <summary>
 /// Moves the existing template field into an advanced-syntax disclosure, puts the info button
 /// beside it, and sets the variable family from the preset and from the first file's extension.
 /// </summary>
 void AddTextTemplate(Panel parent,string key,MediaRenamePreset initialPreset)
 {
  // host is cast to a StackPanel below, and its first child is taken as the field, so this layout
  // is required.
  var box=_text[key];var host=box.Parent as FrameworkElement;parent.Children.Remove(host!);
  var optionHost=new StackPanel();parent.Children.Add(optionHost);
  var families=_formatFamily;
  ConfigureCombo(families,Array.Empty<string>());
  families.ItemsSource=new[]{new FormatFamily("movie","Film"),new FormatFamily("series","Série"),new FormatFamily("anime","Anime"),
   new FormatFamily("music","Musique"),new FormatFamily("photo","Photo")};
  // Movie and VideoFolder select index 0 (Film), Series selects 1, and any other preset also gives
  // 0.
  families.SelectedIndex=initialPreset is MediaRenamePreset.Movie or MediaRenamePreset.VideoFolder?0:
   initialPreset==MediaRenamePreset.Series?1:0;
  var extension=Path.GetExtension(_candidates.FirstOrDefault(item=>!item.IsDirectory)?.Path??"").ToLowerInvariant();
  // The extension test runs after the preset choice and overrides it: audio files select Musique
  // (3), images select Photo (4).
  if(extension is ".mp3" or ".flac" or ".wav" or ".m4a" or ".ogg" or ".aac")families.SelectedIndex=3;
  else if(extension is ".jpg" or ".jpeg" or ".png" or ".webp" or ".heic" or ".tiff")families.SelectedIndex=4;
  AutomationProperties.SetName(families,L("Famille de variables"));
  families.ToolTip=L("Filtre les variables proposées. Ne change pas le type ou l’association du média.");
  var info=CompactButton("");info.Content=new TextBlock{Text="\uE946",FontFamily=new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),FontSize=16,
   VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=System.Windows.HorizontalAlignment.Center};
  info.MinWidth=36;info.ToolTip=L("Variables disponibles et personnalisation");
  AutomationProperties.SetName(info,L("Variables disponibles et personnalisation"));
  info.Click+=delegate{ShowFormatFamilyInfo((FormatFamily)families.SelectedItem);};
  var advancedPanel=(Panel)Disclosure(optionHost,"Syntaxe avancée",true);
  advancedPanel.Children.Add(host!);var box2=(Panel)(StackPanel)host!;
  var field=(FrameworkElement)box2.Children[0];box2.Children.RemoveAt(0);
  // info is added first with Dock.Right, so the field fills the remaining width.
  var dock=new DockPanel();DockPanel.SetDock(info,Dock.Right);dock.Children.Add(info);dock.Children.Add(field);
  box2.Children.Insert(0,dock);
  // The text is converted before the TextChanged handler is attached, so the conversion does not
  // trigger a refresh; the call at the end performs the first one.
  box.Text=PrepareTemplateForEditor(box.Text,false);
  Hint(advancedPanel,"Placez les %variables% et vos séparateurs dans le format. L’extension est conservée automatiquement.");
  // The values panel follows the box's IsEnabled through a binding.
  _templateValues.SetBinding(IsEnabledProperty,new System.Windows.Data.Binding("IsEnabled"){Source=box});
  // Two columns at 620 pixels of width or more, one below that.
  _templateValues.SizeChanged+=delegate{_templateValues.Columns=_templateValues.ActualWidth>=620?2:1;};
  advancedPanel.Children.Add(_templateValues);
  Hint(advancedPanel,"Saison et Épisode : choisissez le texte devant le numéro (S, E, É ou rien). Les numéros restent automatiques ; Chiffres règle les zéros. Les autres textes modifiés sont communs au lot.");
  box.TextChanged+=delegate{RefreshTemplateValues();};
  RefreshTemplateValues();
 }

 /// <summary>
 /// Any family not listed, including "movie", gets the default film set.
 /// </summary>
 static IEnumerable<FormatVariable> VariablesForFamily(string family)=>FormatVariables.Where(variable=>family switch
  {
   "series"=>variable.Key is "nom" or "serie" or "annee" or "saison" or "langue" or "episode" or "titreepisode" or "resolution",
   "anime"=>variable.Key is "nom" or "serie" or "annee" or "saison" or "langue" or "episode" or "titreepisode" or "numeroabsolu" or "resolution",
   "music"=>variable.Key is "nom" or "titre" or "annee" or "langue",
   "photo"=>variable.Key is "nom" or "titre" or "annee",
   _=>variable.Key is "nom" or "titre" or "annee" or "titreoriginal" or "edition" or "version" or "resolution" or "langue"
  });

 /// <summary>
 /// The dialog's combo shares the same FormatFamily instances, so selecting the passed family
 /// works. Changing the combo here only refilters the list and leaves _formatFamily unchanged.
 /// </summary>
 void ShowFormatFamilyInfo(FormatFamily family)
 {
  var window=new Window{Title=L("Variables")+" — "+L(family.Name),Width=620,Height=560,MinWidth=360,MinHeight=300};
  SecondaryWindowService.SetAdaptiveContent(window,true);
  var stack=new DockPanel{Margin=new Thickness(18)};SecondaryWindowFrame.Attach(window,stack);
  var close=Button("Fermer","FuseButton");close.IsCancel=true;close.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;
  close.Click+=delegate{window.Close();};DockPanel.SetDock(close,Dock.Bottom);stack.Children.Add(close);
  var content=new StackPanel();
  Hint(content,"Ces variables utilisent les informations déjà disponibles. Changer de famille ne réassocie aucun média.");
  var selection=new ComboBox();ConfigureCombo(selection,Array.Empty<string>());selection.ItemsSource=_formatFamily.ItemsSource;
  selection.SelectedItem=family;AutomationProperties.SetName(selection,L("Famille de variables"));
  Field(content,"Famille de variables",selection);
  var rows=new StackPanel();content.Children.Add(rows);
  void Refresh()
  {
   rows.Children.Clear();
   foreach(var variable in VariablesForFamily(((FormatFamily)selection.SelectedItem).Key))
   {
    var row=new StackPanel{Margin=new Thickness(0,6,0,6)};
    row.Children.Add(Label(L(variable.Label)+" · "+variable.Syntax,13));
    Hint(row,L(variable.Description));
    rows.Children.Add(row);
   }
  }
  selection.SelectionChanged+=delegate{Refresh();};Refresh();
  stack.Children.Add(new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
   HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
  SecondaryWindowService.ShowDialog(window,this);
 }

 /// <summary>
 /// The variable is found by comparing FormatKey of each Syntax, not its Key. When the token cannot
 /// be customized, both controls stay disabled, the button reads "Fermer", and the result is
 /// ignored.
 /// </summary>
 void EditFormatVariable(string syntax)
 {
  var key=FormatKey(syntax);var variable=FormatVariables.FirstOrDefault(item=>FormatKey(item.Syntax)==key);
  var label=variable?.Label??syntax;var editable=MediaRenameService.CanCustomizeTokenText(key);
  var candidate=SelectedCandidate;
  var current=candidate is null?"":MediaRenameService.TemplateValue(candidate,key);
  var custom=_tokenTextOverrides.GetValueOrDefault(key);
  var window=new Window{Title=L("Personnaliser")+" — "+L(label),Width=580,Height=390,MinWidth=360,MinHeight=280};
  SecondaryWindowService.SetAdaptiveContent(window,true);
  var root=new Grid{Margin=new Thickness(18)};root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
  SecondaryWindowFrame.Attach(window,root);
  var stack=new StackPanel();stack.Children.Add(Label(label,16));
  Hint(stack,variable?.Description??"Le même texte sera utilisé pour cette variable dans tous les fichiers sélectionnés.");
  Hint(stack,string.IsNullOrWhiteSpace(current)?"Valeur source : non renseignée":L("Valeur source : ")+current);
  var useCustom=new CheckBox{Content=L("Utiliser un texte personnalisé pour ce lot"),IsChecked=custom!=null,IsEnabled=editable,Margin=new Thickness(0,8,0,8)};
  useCustom.SetResourceReference(StyleProperty,"FuseSettingsToggle");stack.Children.Add(useCustom);
  // The box starts with the override if one exists, otherwise with the source value.
  var text=new TextBox{Text=custom??current,IsEnabled=editable&&custom!=null,MaxLength=220};text.SetResourceReference(StyleProperty,"SecondaryDialogTextBox");
  AutomationProperties.SetName(text,L("Texte personnalisé"));stack.Children.Add(text);
  Hint(stack,LocalizationService.GetKey("Library.Rename.FormatValueHelp"));
  var error=Label("",12);error.SetResourceReference(TextBlock.ForegroundProperty,"Warning");stack.Children.Add(error);
  root.Children.Add(new ScrollViewer{Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
   HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
  var actions=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
  var cancel=Button("Annuler","FuseButton");cancel.IsCancel=true;var save=Button(editable?"Utiliser ce texte":"Fermer","FuseAccentButton");
  actions.Children.Add(cancel);actions.Children.Add(save);Grid.SetRow(actions,1);root.Children.Add(actions);
  void State(){text.IsEnabled=editable&&(bool)useCustom.IsChecked!;}
  useCustom.Checked+=delegate{State();};useCustom.Unchecked+=delegate{State();};
  text.TextChanged+=delegate{error.Text="";State();};
  cancel.Click+=delegate{window.Close();};
  save.Click+=delegate{
   // Saving with the box unchecked still returns true, which removes the override below.
   if(!(bool)useCustom.IsChecked!){window.DialogResult=true;window.Close();return;}
   var value=text.Text;
   // Overrides are literal labels, so text containing % or { is refused and the window stays open.
   if(value.Contains("%")||value.Contains("{")){error.Text=L("Le texte personnalisé est un libellé simple : n’insérez pas de variables ni de syntaxe dynamique.");return;}
   window.DialogResult=true;window.Close();
  };
  State();
  if(SecondaryWindowService.ShowDialog(window,this)!=true||!editable)return;
  // La copie du modèle reste modifiable jusqu’à l’Application du lot ; aucun
  // fichier, index ni réglage n’est modifié ici.
  var customText=useCustom.IsChecked==true?text.Text:null;
  // Removing the key makes the variable use the candidate's own value again.
  if(customText==null)_tokenTextOverrides.Remove(key);else _tokenTextOverrides[key]=customText;
  RefreshFormatLabels();RefreshOptionIndicators();InvalidatePreview();
 }
 void RefreshFormatLabels()
 {
  RefreshTemplateValues();
 }

 /// <summary>
 /// Priority: an invalid preview shows the busy or "to check" text; no line shows "no file"; an
 /// empty TargetPath shows the line's status; otherwise the new name is shown.
 /// </summary>
 void UpdateLiveResult()
 {
  var current=ResultLine;
  _liveResult.Text=!_validPreview?L(_busy?"Actualisation…":"Résultat à vérifier"):current is null?
   L("Aucun fichier sélectionné"):current.TargetPath.Length==0?current.Status:current.After;
  // For a valid, included line, the tooltip holds the full target path, preceded by the status
  // when the line has an error.
  _liveResult.ToolTip=_validPreview&&current?.Included==true?(current.HasError?current.Status+"\n":"")+current.TargetPath:_liveResult.Text;
  _liveResult.SetResourceReference(TextBlock.ForegroundProperty,current?.HasError==true?"Warning":"TextPrimary");
  RefreshFormatLabels();
 }
}
