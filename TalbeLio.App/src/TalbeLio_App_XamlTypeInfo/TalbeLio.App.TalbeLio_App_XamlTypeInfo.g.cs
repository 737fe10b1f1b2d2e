using Microsoft.Windows.AppNotifications.Builder;
using Microsoft.Windows.ApplicationModel.Resources;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Text;
using Windows.Storage;
using Windows.System;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TalbeLio.Core.Model;
using TalbeLio.Core.Space;
using System.Windows.Input;
using global::Windows.Foundation.Collections;
using global::Windows.Globalization.NumberFormatting;
using global::Windows.Storage.Streams;
using global::Windows.UI;
namespace TalbeLio.App.TalbeLio_App_XamlTypeInfo
{
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
    [System.Diagnostics.DebuggerNonUserCode]
    internal partial class XamlTypeInfoProvider
    {
        private global::System.String[] _typeNameTable = null;
        private global::System.Type[] _typeTable = null;
        private global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> _otherProviders;

        public IXamlType GetXamlTypeByType(global::System.Type type)
        {
            IXamlType xamlType = null;
            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByType.TryGetValue(type, out xamlType))
                {
                    return xamlType;
                }
                int typeIndex = LookupTypeIndexByType(type);
                if (typeIndex != -1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }
                if (xamlType == null || ((xamlType as XamlUserType)?.IsReturnTypeStub == true && (xamlType as XamlUserType)?.IsLocalType == false))
                {
                    var metadataProvidersXamlType = CheckOtherMetadataProvidersForType(type);
                    if (metadataProvidersXamlType != null && (metadataProvidersXamlType.IsConstructible || xamlType == null))
                    {
                        // If new metadata provider's type is returning a non-constructible stub, but we already have one, then we will prefer to just keep the original one.
                        // Otherwise we risk just never properly returning the true type.
                        xamlType = metadataProvidersXamlType;
                    }
                }
                if (xamlType != null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }
            }
            return xamlType;
        }
        public IXamlType GetXamlTypeByName(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }
            IXamlType xamlType = null;
            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByName.TryGetValue(typeName, out xamlType))
                {
                    return xamlType;
                }
                int typeIndex = LookupTypeIndexByName(typeName);
                if (typeIndex != -1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }
                if (xamlType == null || ((xamlType as XamlUserType)?.IsReturnTypeStub == true && (xamlType as XamlUserType)?.IsLocalType == false))
                {
                    var metadataProvidersXamlType = CheckOtherMetadataProvidersForName(typeName);
                    if (metadataProvidersXamlType != null  && (metadataProvidersXamlType.IsConstructible || xamlType == null))
                    {
                        // If new metadata provider's type is returning a non-constructible stub, but we already have one, then we will prefer to just keep the original one.
                        // Otherwise we risk just never properly returning the true type.
                        xamlType = metadataProvidersXamlType;
                    }
                }
                if (xamlType != null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }
            }
            return xamlType;
        }
        public IXamlMember GetMemberByLongName(string longMemberName)
        {
            if (string.IsNullOrEmpty(longMemberName))
            {
                return null;
            }
            IXamlMember xamlMember;
            lock (_xamlMembers)
            {
                if (_xamlMembers.TryGetValue(longMemberName, out xamlMember))
                {
                    return xamlMember;
                }
                xamlMember = CreateXamlMember(longMemberName);
                if (xamlMember != null)
                {
                    _xamlMembers.Add(longMemberName, xamlMember);
                }
            }
            return xamlMember;
        }
        private void InitTypeTables()
        {
            _typeNameTable = new global::System.String[110];
            _typeNameTable[0] = "Microsoft.UI.Xaml.Controls.XamlControlsResources";
            _typeNameTable[1] = "Microsoft.UI.Xaml.ResourceDictionary";
            _typeNameTable[2] = "Object";
            _typeNameTable[3] = "Boolean";
            _typeNameTable[4] = "TalbeLio.App.Controls.RiskBadge";
            _typeNameTable[5] = "Microsoft.UI.Xaml.Controls.UserControl";
            _typeNameTable[6] = "String";
            _typeNameTable[7] = "TalbeLio.Core.Model.Risk";
            _typeNameTable[8] = "System.Enum";
            _typeNameTable[9] = "System.ValueType";
            _typeNameTable[10] = "TalbeLio.App.Controls.StorageRing";
            _typeNameTable[11] = "TalbeLio.App.Controls.Treemap";
            _typeNameTable[12] = "TalbeLio.Core.Space.SpaceNode";
            _typeNameTable[13] = "TalbeLio.App.Controls.VerdictChip";
            _typeNameTable[14] = "Microsoft.UI.Xaml.Media.MicaBackdrop";
            _typeNameTable[15] = "Microsoft.UI.Xaml.Media.SystemBackdrop";
            _typeNameTable[16] = "Microsoft.UI.Composition.SystemBackdrops.MicaKind";
            _typeNameTable[17] = "Microsoft.UI.Xaml.Controls.NavigationView";
            _typeNameTable[18] = "Microsoft.UI.Xaml.Controls.ContentControl";
            _typeNameTable[19] = "Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible";
            _typeNameTable[20] = "Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode";
            _typeNameTable[21] = "Double";
            _typeNameTable[22] = "System.Collections.Generic.IList`1<Object>";
            _typeNameTable[23] = "Microsoft.UI.Xaml.Controls.AutoSuggestBox";
            _typeNameTable[24] = "Microsoft.UI.Xaml.UIElement";
            _typeNameTable[25] = "Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode";
            _typeNameTable[26] = "Microsoft.UI.Xaml.DataTemplate";
            _typeNameTable[27] = "Microsoft.UI.Xaml.Style";
            _typeNameTable[28] = "Microsoft.UI.Xaml.Controls.StyleSelector";
            _typeNameTable[29] = "Microsoft.UI.Xaml.Controls.DataTemplateSelector";
            _typeNameTable[30] = "Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode";
            _typeNameTable[31] = "Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus";
            _typeNameTable[32] = "Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled";
            _typeNameTable[33] = "Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings";
            _typeNameTable[34] = "Microsoft.UI.Xaml.DependencyObject";
            _typeNameTable[35] = "Microsoft.UI.Xaml.Controls.NavigationViewItem";
            _typeNameTable[36] = "Microsoft.UI.Xaml.Controls.NavigationViewItemBase";
            _typeNameTable[37] = "Microsoft.UI.Xaml.Controls.IconElement";
            _typeNameTable[38] = "Microsoft.UI.Xaml.Controls.InfoBadge";
            _typeNameTable[39] = "Microsoft.UI.Xaml.Controls.Control";
            _typeNameTable[40] = "Microsoft.UI.Xaml.Controls.NavigationViewItemSeparator";
            _typeNameTable[41] = "TalbeLio.App.Services.Loc";
            _typeNameTable[42] = "Microsoft.UI.Xaml.Markup.MarkupExtension";
            _typeNameTable[43] = "TalbeLio.App.MainWindow";
            _typeNameTable[44] = "Microsoft.UI.Xaml.Window";
            _typeNameTable[45] = "Microsoft.UI.Xaml.Controls.Expander";
            _typeNameTable[46] = "Microsoft.UI.Xaml.Controls.ExpandDirection";
            _typeNameTable[47] = "Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings";
            _typeNameTable[48] = "Windows.UI.Color";
            _typeNameTable[49] = "Byte";
            _typeNameTable[50] = "Microsoft.UI.Xaml.CornerRadius";
            _typeNameTable[51] = "Microsoft.UI.Xaml.Thickness";
            _typeNameTable[52] = "TalbeLio.App.Views.AboutPage";
            _typeNameTable[53] = "Microsoft.UI.Xaml.Controls.Page";
            _typeNameTable[54] = "System.Uri";
            _typeNameTable[55] = "Microsoft.UI.Xaml.Controls.InfoBar";
            _typeNameTable[56] = "Microsoft.UI.Xaml.Controls.InfoBarSeverity";
            _typeNameTable[57] = "Microsoft.UI.Xaml.Controls.Primitives.ButtonBase";
            _typeNameTable[58] = "System.Windows.Input.ICommand";
            _typeNameTable[59] = "Microsoft.UI.Xaml.Controls.IconSource";
            _typeNameTable[60] = "Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings";
            _typeNameTable[61] = "Microsoft.UI.Xaml.Controls.ProgressBar";
            _typeNameTable[62] = "Microsoft.UI.Xaml.Controls.Primitives.RangeBase";
            _typeNameTable[63] = "Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings";
            _typeNameTable[64] = "TalbeLio.App.Views.AppsPage";
            _typeNameTable[65] = "TalbeLio.App.ViewModels.AppsViewModel";
            _typeNameTable[66] = "CommunityToolkit.Mvvm.ComponentModel.ObservableObject";
            _typeNameTable[67] = "Microsoft.UI.Xaml.Controls.ProgressRing";
            _typeNameTable[68] = "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings";
            _typeNameTable[69] = "TalbeLio.App.Views.BrowserPrivacyPage";
            _typeNameTable[70] = "TalbeLio.App.ViewModels.BrowserPrivacyViewModel";
            _typeNameTable[71] = "Microsoft.UI.Xaml.Controls.BreadcrumbBar";
            _typeNameTable[72] = "TalbeLio.App.Views.DiskMapPage";
            _typeNameTable[73] = "TalbeLio.App.ViewModels.DiskMapViewModel";
            _typeNameTable[74] = "TalbeLio.App.Views.DuplicatesPage";
            _typeNameTable[75] = "TalbeLio.App.ViewModels.DuplicatesViewModel";
            _typeNameTable[76] = "TalbeLio.App.Views.HistoryPage";
            _typeNameTable[77] = "TalbeLio.App.ViewModels.HistoryViewModel";
            _typeNameTable[78] = "TalbeLio.App.Views.HomePage";
            _typeNameTable[79] = "TalbeLio.App.ViewModels.HomeViewModel";
            _typeNameTable[80] = "TalbeLio.App.Views.LinkPage";
            _typeNameTable[81] = "TalbeLio.App.ViewModels.LinkViewModel";
            _typeNameTable[82] = "TalbeLio.App.Views.PerformancePage";
            _typeNameTable[83] = "TalbeLio.App.ViewModels.PerformanceViewModel";
            _typeNameTable[84] = "TalbeLio.App.Views.ResourcesPage";
            _typeNameTable[85] = "TalbeLio.App.ViewModels.ResourcesViewModel";
            _typeNameTable[86] = "Microsoft.UI.Xaml.Controls.TeachingTip";
            _typeNameTable[87] = "Microsoft.UI.Xaml.FrameworkElement";
            _typeNameTable[88] = "Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode";
            _typeNameTable[89] = "Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode";
            _typeNameTable[90] = "Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility";
            _typeNameTable[91] = "Microsoft.UI.Xaml.Controls.TeachingTipTemplateSettings";
            _typeNameTable[92] = "TalbeLio.App.Views.ResultsPage";
            _typeNameTable[93] = "TalbeLio.App.ViewModels.ResultsViewModel";
            _typeNameTable[94] = "Microsoft.UI.Xaml.Controls.NumberBox";
            _typeNameTable[95] = "Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode";
            _typeNameTable[96] = "Windows.Globalization.NumberFormatting.INumberFormatter2";
            _typeNameTable[97] = "Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase";
            _typeNameTable[98] = "Microsoft.UI.Xaml.Media.SolidColorBrush";
            _typeNameTable[99] = "Microsoft.UI.Xaml.TextReadingOrder";
            _typeNameTable[100] = "Microsoft.UI.Xaml.Controls.NumberBoxValidationMode";
            _typeNameTable[101] = "TalbeLio.App.Views.SettingsPage";
            _typeNameTable[102] = "TalbeLio.App.ViewModels.SettingsViewModel";
            _typeNameTable[103] = "TalbeLio.App.Views.StartupPage";
            _typeNameTable[104] = "TalbeLio.App.ViewModels.StartupViewModel";
            _typeNameTable[105] = "TalbeLio.App.Views.UpdatesPage";
            _typeNameTable[106] = "TalbeLio.App.ViewModels.UpdatesViewModel";
            _typeNameTable[107] = "Microsoft.UI.Xaml.Controls.TreeViewNode";
            _typeNameTable[108] = "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>";
            _typeNameTable[109] = "Int32";

            _typeTable = new global::System.Type[110];
            _typeTable[0] = typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources);
            _typeTable[1] = typeof(global::Microsoft.UI.Xaml.ResourceDictionary);
            _typeTable[2] = typeof(global::System.Object);
            _typeTable[3] = typeof(global::System.Boolean);
            _typeTable[4] = typeof(global::TalbeLio.App.Controls.RiskBadge);
            _typeTable[5] = typeof(global::Microsoft.UI.Xaml.Controls.UserControl);
            _typeTable[6] = typeof(global::System.String);
            _typeTable[7] = typeof(global::TalbeLio.Core.Model.Risk);
            _typeTable[8] = typeof(global::System.Enum);
            _typeTable[9] = typeof(global::System.ValueType);
            _typeTable[10] = typeof(global::TalbeLio.App.Controls.StorageRing);
            _typeTable[11] = typeof(global::TalbeLio.App.Controls.Treemap);
            _typeTable[12] = typeof(global::TalbeLio.Core.Space.SpaceNode);
            _typeTable[13] = typeof(global::TalbeLio.App.Controls.VerdictChip);
            _typeTable[14] = typeof(global::Microsoft.UI.Xaml.Media.MicaBackdrop);
            _typeTable[15] = typeof(global::Microsoft.UI.Xaml.Media.SystemBackdrop);
            _typeTable[16] = typeof(global::Microsoft.UI.Composition.SystemBackdrops.MicaKind);
            _typeTable[17] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationView);
            _typeTable[18] = typeof(global::Microsoft.UI.Xaml.Controls.ContentControl);
            _typeTable[19] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible);
            _typeTable[20] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode);
            _typeTable[21] = typeof(global::System.Double);
            _typeTable[22] = typeof(global::System.Collections.Generic.IList<global::System.Object>);
            _typeTable[23] = typeof(global::Microsoft.UI.Xaml.Controls.AutoSuggestBox);
            _typeTable[24] = typeof(global::Microsoft.UI.Xaml.UIElement);
            _typeTable[25] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode);
            _typeTable[26] = typeof(global::Microsoft.UI.Xaml.DataTemplate);
            _typeTable[27] = typeof(global::Microsoft.UI.Xaml.Style);
            _typeTable[28] = typeof(global::Microsoft.UI.Xaml.Controls.StyleSelector);
            _typeTable[29] = typeof(global::Microsoft.UI.Xaml.Controls.DataTemplateSelector);
            _typeTable[30] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode);
            _typeTable[31] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus);
            _typeTable[32] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled);
            _typeTable[33] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings);
            _typeTable[34] = typeof(global::Microsoft.UI.Xaml.DependencyObject);
            _typeTable[35] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItem);
            _typeTable[36] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase);
            _typeTable[37] = typeof(global::Microsoft.UI.Xaml.Controls.IconElement);
            _typeTable[38] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBadge);
            _typeTable[39] = typeof(global::Microsoft.UI.Xaml.Controls.Control);
            _typeTable[40] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItemSeparator);
            _typeTable[41] = typeof(global::TalbeLio.App.Services.Loc);
            _typeTable[42] = typeof(global::Microsoft.UI.Xaml.Markup.MarkupExtension);
            _typeTable[43] = typeof(global::TalbeLio.App.MainWindow);
            _typeTable[44] = typeof(global::Microsoft.UI.Xaml.Window);
            _typeTable[45] = typeof(global::Microsoft.UI.Xaml.Controls.Expander);
            _typeTable[46] = typeof(global::Microsoft.UI.Xaml.Controls.ExpandDirection);
            _typeTable[47] = typeof(global::Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings);
            _typeTable[48] = typeof(global::Windows.UI.Color);
            _typeTable[49] = typeof(global::System.Byte);
            _typeTable[50] = typeof(global::Microsoft.UI.Xaml.CornerRadius);
            _typeTable[51] = typeof(global::Microsoft.UI.Xaml.Thickness);
            _typeTable[52] = typeof(global::TalbeLio.App.Views.AboutPage);
            _typeTable[53] = typeof(global::Microsoft.UI.Xaml.Controls.Page);
            _typeTable[54] = typeof(global::System.Uri);
            _typeTable[55] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBar);
            _typeTable[56] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBarSeverity);
            _typeTable[57] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase);
            _typeTable[58] = typeof(global::System.Windows.Input.ICommand);
            _typeTable[59] = typeof(global::Microsoft.UI.Xaml.Controls.IconSource);
            _typeTable[60] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings);
            _typeTable[61] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar);
            _typeTable[62] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase);
            _typeTable[63] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings);
            _typeTable[64] = typeof(global::TalbeLio.App.Views.AppsPage);
            _typeTable[65] = typeof(global::TalbeLio.App.ViewModels.AppsViewModel);
            _typeTable[66] = typeof(global::CommunityToolkit.Mvvm.ComponentModel.ObservableObject);
            _typeTable[67] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing);
            _typeTable[68] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings);
            _typeTable[69] = typeof(global::TalbeLio.App.Views.BrowserPrivacyPage);
            _typeTable[70] = typeof(global::TalbeLio.App.ViewModels.BrowserPrivacyViewModel);
            _typeTable[71] = typeof(global::Microsoft.UI.Xaml.Controls.BreadcrumbBar);
            _typeTable[72] = typeof(global::TalbeLio.App.Views.DiskMapPage);
            _typeTable[73] = typeof(global::TalbeLio.App.ViewModels.DiskMapViewModel);
            _typeTable[74] = typeof(global::TalbeLio.App.Views.DuplicatesPage);
            _typeTable[75] = typeof(global::TalbeLio.App.ViewModels.DuplicatesViewModel);
            _typeTable[76] = typeof(global::TalbeLio.App.Views.HistoryPage);
            _typeTable[77] = typeof(global::TalbeLio.App.ViewModels.HistoryViewModel);
            _typeTable[78] = typeof(global::TalbeLio.App.Views.HomePage);
            _typeTable[79] = typeof(global::TalbeLio.App.ViewModels.HomeViewModel);
            _typeTable[80] = typeof(global::TalbeLio.App.Views.LinkPage);
            _typeTable[81] = typeof(global::TalbeLio.App.ViewModels.LinkViewModel);
            _typeTable[82] = typeof(global::TalbeLio.App.Views.PerformancePage);
            _typeTable[83] = typeof(global::TalbeLio.App.ViewModels.PerformanceViewModel);
            _typeTable[84] = typeof(global::TalbeLio.App.Views.ResourcesPage);
            _typeTable[85] = typeof(global::TalbeLio.App.ViewModels.ResourcesViewModel);
            _typeTable[86] = typeof(global::Microsoft.UI.Xaml.Controls.TeachingTip);
            _typeTable[87] = typeof(global::Microsoft.UI.Xaml.FrameworkElement);
            _typeTable[88] = typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode);
            _typeTable[89] = typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode);
            _typeTable[90] = typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility);
            _typeTable[91] = typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipTemplateSettings);
            _typeTable[92] = typeof(global::TalbeLio.App.Views.ResultsPage);
            _typeTable[93] = typeof(global::TalbeLio.App.ViewModels.ResultsViewModel);
            _typeTable[94] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBox);
            _typeTable[95] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode);
            _typeTable[96] = typeof(global::Windows.Globalization.NumberFormatting.INumberFormatter2);
            _typeTable[97] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase);
            _typeTable[98] = typeof(global::Microsoft.UI.Xaml.Media.SolidColorBrush);
            _typeTable[99] = typeof(global::Microsoft.UI.Xaml.TextReadingOrder);
            _typeTable[100] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode);
            _typeTable[101] = typeof(global::TalbeLio.App.Views.SettingsPage);
            _typeTable[102] = typeof(global::TalbeLio.App.ViewModels.SettingsViewModel);
            _typeTable[103] = typeof(global::TalbeLio.App.Views.StartupPage);
            _typeTable[104] = typeof(global::TalbeLio.App.ViewModels.StartupViewModel);
            _typeTable[105] = typeof(global::TalbeLio.App.Views.UpdatesPage);
            _typeTable[106] = typeof(global::TalbeLio.App.ViewModels.UpdatesViewModel);
            _typeTable[107] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode);
            _typeTable[108] = typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>);
            _typeTable[109] = typeof(global::System.Int32);
        }
        private int LookupTypeIndexByName(string typeName)
        {
            if (_typeNameTable == null)
            {
                InitTypeTables();
            }
            for (int i=0; i<_typeNameTable.Length; i++)
            {
                if(string.CompareOrdinal(_typeNameTable[i], typeName) == 0)
                {
                    return i;
                }
            }
            return -1;
        }
        private int LookupTypeIndexByType(global::System.Type type)
        {
            if (_typeTable == null)
            {
                InitTypeTables();
            }
            for(int i=0; i<_typeTable.Length; i++)
            {
                if(type == _typeTable[i])
                {
                    return i;
                }
            }
            return -1;
        }
        private object Activate_0_XamlControlsResources() { return new global::Microsoft.UI.Xaml.Controls.XamlControlsResources(); }
        private object Activate_4_RiskBadge() { return new global::TalbeLio.App.Controls.RiskBadge(); }
        private object Activate_10_StorageRing() { return new global::TalbeLio.App.Controls.StorageRing(); }
        private object Activate_11_Treemap() { return new global::TalbeLio.App.Controls.Treemap(); }
        private object Activate_13_VerdictChip() { return new global::TalbeLio.App.Controls.VerdictChip(); }
        private object Activate_14_MicaBackdrop() { return new global::Microsoft.UI.Xaml.Media.MicaBackdrop(); }
        private object Activate_17_NavigationView() { return new global::Microsoft.UI.Xaml.Controls.NavigationView(); }
        private object Activate_33_NavigationViewTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings(); }
        private object Activate_35_NavigationViewItem() { return new global::Microsoft.UI.Xaml.Controls.NavigationViewItem(); }
        private object Activate_38_InfoBadge() { return new global::Microsoft.UI.Xaml.Controls.InfoBadge(); }
        private object Activate_40_NavigationViewItemSeparator() { return new global::Microsoft.UI.Xaml.Controls.NavigationViewItemSeparator(); }
        private object Activate_41_Loc() { return new global::TalbeLio.App.Services.Loc(); }
        private object Activate_43_MainWindow() { return new global::TalbeLio.App.MainWindow(); }
        private object Activate_45_Expander() { return new global::Microsoft.UI.Xaml.Controls.Expander(); }
        private object Activate_52_AboutPage() { return new global::TalbeLio.App.Views.AboutPage(); }
        private object Activate_55_InfoBar() { return new global::Microsoft.UI.Xaml.Controls.InfoBar(); }
        private object Activate_60_InfoBarTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings(); }
        private object Activate_61_ProgressBar() { return new global::Microsoft.UI.Xaml.Controls.ProgressBar(); }
        private object Activate_64_AppsPage() { return new global::TalbeLio.App.Views.AppsPage(); }
        private object Activate_65_AppsViewModel() { return new global::TalbeLio.App.ViewModels.AppsViewModel(); }
        private object Activate_67_ProgressRing() { return new global::Microsoft.UI.Xaml.Controls.ProgressRing(); }
        private object Activate_69_BrowserPrivacyPage() { return new global::TalbeLio.App.Views.BrowserPrivacyPage(); }
        private object Activate_70_BrowserPrivacyViewModel() { return new global::TalbeLio.App.ViewModels.BrowserPrivacyViewModel(); }
        private object Activate_71_BreadcrumbBar() { return new global::Microsoft.UI.Xaml.Controls.BreadcrumbBar(); }
        private object Activate_72_DiskMapPage() { return new global::TalbeLio.App.Views.DiskMapPage(); }
        private object Activate_73_DiskMapViewModel() { return new global::TalbeLio.App.ViewModels.DiskMapViewModel(); }
        private object Activate_74_DuplicatesPage() { return new global::TalbeLio.App.Views.DuplicatesPage(); }
        private object Activate_75_DuplicatesViewModel() { return new global::TalbeLio.App.ViewModels.DuplicatesViewModel(); }
        private object Activate_76_HistoryPage() { return new global::TalbeLio.App.Views.HistoryPage(); }
        private object Activate_77_HistoryViewModel() { return new global::TalbeLio.App.ViewModels.HistoryViewModel(); }
        private object Activate_78_HomePage() { return new global::TalbeLio.App.Views.HomePage(); }
        private object Activate_79_HomeViewModel() { return new global::TalbeLio.App.ViewModels.HomeViewModel(); }
        private object Activate_80_LinkPage() { return new global::TalbeLio.App.Views.LinkPage(); }
        private object Activate_81_LinkViewModel() { return new global::TalbeLio.App.ViewModels.LinkViewModel(); }
        private object Activate_82_PerformancePage() { return new global::TalbeLio.App.Views.PerformancePage(); }
        private object Activate_83_PerformanceViewModel() { return new global::TalbeLio.App.ViewModels.PerformanceViewModel(); }
        private object Activate_84_ResourcesPage() { return new global::TalbeLio.App.Views.ResourcesPage(); }
        private object Activate_85_ResourcesViewModel() { return new global::TalbeLio.App.ViewModels.ResourcesViewModel(); }
        private object Activate_86_TeachingTip() { return new global::Microsoft.UI.Xaml.Controls.TeachingTip(); }
        private object Activate_91_TeachingTipTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.TeachingTipTemplateSettings(); }
        private object Activate_92_ResultsPage() { return new global::TalbeLio.App.Views.ResultsPage(); }
        private object Activate_93_ResultsViewModel() { return new global::TalbeLio.App.ViewModels.ResultsViewModel(); }
        private object Activate_94_NumberBox() { return new global::Microsoft.UI.Xaml.Controls.NumberBox(); }
        private object Activate_101_SettingsPage() { return new global::TalbeLio.App.Views.SettingsPage(); }
        private object Activate_102_SettingsViewModel() { return new global::TalbeLio.App.ViewModels.SettingsViewModel(); }
        private object Activate_103_StartupPage() { return new global::TalbeLio.App.Views.StartupPage(); }
        private object Activate_104_StartupViewModel() { return new global::TalbeLio.App.ViewModels.StartupViewModel(); }
        private object Activate_105_UpdatesPage() { return new global::TalbeLio.App.Views.UpdatesPage(); }
        private object Activate_106_UpdatesViewModel() { return new global::TalbeLio.App.ViewModels.UpdatesViewModel(); }
        private object Activate_107_TreeViewNode() { return new global::Microsoft.UI.Xaml.Controls.TreeViewNode(); }
        private void StaticInitializer_0_XamlControlsResources()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources).TypeHandle);
        }
        private void StaticInitializer_4_RiskBadge()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::TalbeLio.App.Controls.RiskBadge).TypeHandle);
        }
        private void StaticInitializer_7_Risk()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::TalbeLio.Core.Model.Risk).TypeHandle);
        }
        private void StaticInitializer_8_Enum()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Enum).TypeHandle);
        }
        private void StaticInitializer_9_ValueType()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.ValueType).TypeHandle);
        }
        private void StaticInitializer_10_StorageRing()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::TalbeLio.App.Controls.StorageRing).TypeHandle);
        }
        private void StaticInitializer_11_Treemap()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::TalbeLio.App.Controls.Treemap).TypeHandle);
        }
        private void StaticInitializer_12_SpaceNode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::TalbeLio.Core.Space.SpaceNode).TypeHandle);
        }
        private void StaticInitializer_13_VerdictChip()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::TalbeLio.App.Controls.VerdictChip).TypeHandle);
        }
        private void StaticInitializer_14_MicaBackdrop()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Media.MicaBackdrop).TypeHandle);
        }
    }
}
