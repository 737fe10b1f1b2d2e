#pragma warning disable 1591
namespace TalbeLio.App.TalbeLio_App_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private global::Microsoft.UI.Xaml.Markup.IXamlMember CreateXamlMember(string longMemberName)
        {
            global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember member = null;
            switch (longMemberName)
            {
                case "Microsoft.UI.Xaml.Controls.XamlControlsResources.UseCompactResources":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.XamlControlsResources");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "UseCompactResources", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_0_XamlControlsResources_UseCompactResources;
                    member.Setter = set_0_XamlControlsResources_UseCompactResources;
                    break;
                case "TalbeLio.App.Controls.RiskBadge.Level":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Controls.RiskBadge");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Level", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_1_RiskBadge_Level;
                    member.Setter = set_1_RiskBadge_Level;
                    break;
                case "TalbeLio.App.Controls.RiskBadge.Risk":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Controls.RiskBadge");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Risk", "TalbeLio.Core.Model.Risk");
                    member.Getter = get_2_RiskBadge_Risk;
                    member.Setter = set_2_RiskBadge_Risk;
                    break;
                case "TalbeLio.App.Controls.Treemap.Node":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Controls.Treemap");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Node", "TalbeLio.Core.Space.SpaceNode");
                    member.Getter = get_3_Treemap_Node;
                    member.Setter = set_3_Treemap_Node;
                    break;
                case "TalbeLio.App.Controls.Treemap.Selected":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Controls.Treemap");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Selected", "TalbeLio.Core.Space.SpaceNode");
                    member.Getter = get_4_Treemap_Selected;
                    member.SetIsReadOnly();
                    break;
                case "TalbeLio.App.Controls.VerdictChip.Verdict":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Controls.VerdictChip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Verdict", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_5_VerdictChip_Verdict;
                    member.Setter = set_5_VerdictChip_Verdict;
                    break;
                case "Microsoft.UI.Xaml.Media.MicaBackdrop.Kind":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.MicaBackdrop");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Kind", "Microsoft.UI.Composition.SystemBackdrops.MicaKind");
                    member.SetIsDependencyProperty();
                    member.Getter = get_6_MicaBackdrop_Kind;
                    member.Setter = set_6_MicaBackdrop_Kind;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsBackButtonVisible":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsBackButtonVisible", "Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible");
                    member.SetIsDependencyProperty();
                    member.Getter = get_7_NavigationView_IsBackButtonVisible;
                    member.Setter = set_7_NavigationView_IsBackButtonVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsSettingsVisible":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsSettingsVisible", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_8_NavigationView_IsSettingsVisible;
                    member.Setter = set_8_NavigationView_IsSettingsVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsTitleBarAutoPaddingEnabled":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsTitleBarAutoPaddingEnabled", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_9_NavigationView_IsTitleBarAutoPaddingEnabled;
                    member.Setter = set_9_NavigationView_IsTitleBarAutoPaddingEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneDisplayMode":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "PaneDisplayMode", "Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode");
                    member.SetIsDependencyProperty();
                    member.Getter = get_10_NavigationView_PaneDisplayMode;
                    member.Setter = set_10_NavigationView_PaneDisplayMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.OpenPaneLength":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "OpenPaneLength", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_11_NavigationView_OpenPaneLength;
                    member.Setter = set_11_NavigationView_OpenPaneLength;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.CompactModeThresholdWidth":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "CompactModeThresholdWidth", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_12_NavigationView_CompactModeThresholdWidth;
                    member.Setter = set_12_NavigationView_CompactModeThresholdWidth;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.ExpandedModeThresholdWidth":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ExpandedModeThresholdWidth", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_13_NavigationView_ExpandedModeThresholdWidth;
                    member.Setter = set_13_NavigationView_ExpandedModeThresholdWidth;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItems":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "MenuItems", "System.Collections.Generic.IList`1<Object>");
                    member.SetIsDependencyProperty();
                    member.Getter = get_14_NavigationView_MenuItems;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.FooterMenuItems":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "FooterMenuItems", "System.Collections.Generic.IList`1<Object>");
                    member.SetIsDependencyProperty();
                    member.Getter = get_15_NavigationView_FooterMenuItems;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.AlwaysShowHeader":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "AlwaysShowHeader", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_16_NavigationView_AlwaysShowHeader;
                    member.Setter = set_16_NavigationView_AlwaysShowHeader;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.AutoSuggestBox":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "AutoSuggestBox", "Microsoft.UI.Xaml.Controls.AutoSuggestBox");
                    member.SetIsDependencyProperty();
                    member.Getter = get_17_NavigationView_AutoSuggestBox;
                    member.Setter = set_17_NavigationView_AutoSuggestBox;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.CompactPaneLength":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "CompactPaneLength", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_18_NavigationView_CompactPaneLength;
                    member.Setter = set_18_NavigationView_CompactPaneLength;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.ContentOverlay":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ContentOverlay", "Microsoft.UI.Xaml.UIElement");
                    member.SetIsDependencyProperty();
                    member.Getter = get_19_NavigationView_ContentOverlay;
                    member.Setter = set_19_NavigationView_ContentOverlay;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.DisplayMode":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "DisplayMode", "Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode");
                    member.SetIsDependencyProperty();
                    member.Getter = get_20_NavigationView_DisplayMode;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.FooterMenuItemsSource":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "FooterMenuItemsSource", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_21_NavigationView_FooterMenuItemsSource;
                    member.Setter = set_21_NavigationView_FooterMenuItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.Header":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Header", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_22_NavigationView_Header;
                    member.Setter = set_22_NavigationView_Header;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.HeaderTemplate":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    member.SetIsDependencyProperty();
                    member.Getter = get_23_NavigationView_HeaderTemplate;
                    member.Setter = set_23_NavigationView_HeaderTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsBackEnabled":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsBackEnabled", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_24_NavigationView_IsBackEnabled;
                    member.Setter = set_24_NavigationView_IsBackEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsPaneOpen":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsPaneOpen", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_25_NavigationView_IsPaneOpen;
                    member.Setter = set_25_NavigationView_IsPaneOpen;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsPaneToggleButtonVisible":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsPaneToggleButtonVisible", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_26_NavigationView_IsPaneToggleButtonVisible;
                    member.Setter = set_26_NavigationView_IsPaneToggleButtonVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsPaneVisible":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsPaneVisible", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_27_NavigationView_IsPaneVisible;
                    member.Setter = set_27_NavigationView_IsPaneVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemContainerStyle":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "MenuItemContainerStyle", "Microsoft.UI.Xaml.Style");
                    member.SetIsDependencyProperty();
                    member.Getter = get_28_NavigationView_MenuItemContainerStyle;
                    member.Setter = set_28_NavigationView_MenuItemContainerStyle;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemContainerStyleSelector":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "MenuItemContainerStyleSelector", "Microsoft.UI.Xaml.Controls.StyleSelector");
                    member.SetIsDependencyProperty();
                    member.Getter = get_29_NavigationView_MenuItemContainerStyleSelector;
                    member.Setter = set_29_NavigationView_MenuItemContainerStyleSelector;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemTemplate":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "MenuItemTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    member.SetIsDependencyProperty();
                    member.Getter = get_30_NavigationView_MenuItemTemplate;
                    member.Setter = set_30_NavigationView_MenuItemTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemTemplateSelector":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "MenuItemTemplateSelector", "Microsoft.UI.Xaml.Controls.DataTemplateSelector");
                    member.SetIsDependencyProperty();
                    member.Getter = get_31_NavigationView_MenuItemTemplateSelector;
                    member.Setter = set_31_NavigationView_MenuItemTemplateSelector;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemsSource":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "MenuItemsSource", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_32_NavigationView_MenuItemsSource;
                    member.Setter = set_32_NavigationView_MenuItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.OverflowLabelMode":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "OverflowLabelMode", "Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode");
                    member.SetIsDependencyProperty();
                    member.Getter = get_33_NavigationView_OverflowLabelMode;
                    member.Setter = set_33_NavigationView_OverflowLabelMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneCustomContent":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "PaneCustomContent", "Microsoft.UI.Xaml.UIElement");
                    member.SetIsDependencyProperty();
                    member.Getter = get_34_NavigationView_PaneCustomContent;
                    member.Setter = set_34_NavigationView_PaneCustomContent;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneFooter":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "PaneFooter", "Microsoft.UI.Xaml.UIElement");
                    member.SetIsDependencyProperty();
                    member.Getter = get_35_NavigationView_PaneFooter;
                    member.Setter = set_35_NavigationView_PaneFooter;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneHeader":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "PaneHeader", "Microsoft.UI.Xaml.UIElement");
                    member.SetIsDependencyProperty();
                    member.Getter = get_36_NavigationView_PaneHeader;
                    member.Setter = set_36_NavigationView_PaneHeader;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneTitle":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "PaneTitle", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_37_NavigationView_PaneTitle;
                    member.Setter = set_37_NavigationView_PaneTitle;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneToggleButtonStyle":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "PaneToggleButtonStyle", "Microsoft.UI.Xaml.Style");
                    member.SetIsDependencyProperty();
                    member.Getter = get_38_NavigationView_PaneToggleButtonStyle;
                    member.Setter = set_38_NavigationView_PaneToggleButtonStyle;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.SelectedItem":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "SelectedItem", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_39_NavigationView_SelectedItem;
                    member.Setter = set_39_NavigationView_SelectedItem;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.SelectionFollowsFocus":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "SelectionFollowsFocus", "Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus");
                    member.SetIsDependencyProperty();
                    member.Getter = get_40_NavigationView_SelectionFollowsFocus;
                    member.Setter = set_40_NavigationView_SelectionFollowsFocus;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.SettingsItem":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "SettingsItem", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_41_NavigationView_SettingsItem;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.ShoulderNavigationEnabled":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ShoulderNavigationEnabled", "Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled");
                    member.SetIsDependencyProperty();
                    member.Getter = get_42_NavigationView_ShoulderNavigationEnabled;
                    member.Setter = set_42_NavigationView_ShoulderNavigationEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.TemplateSettings":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings");
                    member.SetIsDependencyProperty();
                    member.Getter = get_43_NavigationView_TemplateSettings;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.Icon":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Icon", "Microsoft.UI.Xaml.Controls.IconElement");
                    member.SetIsDependencyProperty();
                    member.Getter = get_44_NavigationViewItem_Icon;
                    member.Setter = set_44_NavigationViewItem_Icon;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.CompactPaneLength":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "CompactPaneLength", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_45_NavigationViewItem_CompactPaneLength;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.HasUnrealizedChildren":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "HasUnrealizedChildren", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_46_NavigationViewItem_HasUnrealizedChildren;
                    member.Setter = set_46_NavigationViewItem_HasUnrealizedChildren;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.InfoBadge":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "InfoBadge", "Microsoft.UI.Xaml.Controls.InfoBadge");
                    member.SetIsDependencyProperty();
                    member.Getter = get_47_NavigationViewItem_InfoBadge;
                    member.Setter = set_47_NavigationViewItem_InfoBadge;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.IsChildSelected":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsChildSelected", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_48_NavigationViewItem_IsChildSelected;
                    member.Setter = set_48_NavigationViewItem_IsChildSelected;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.IsExpanded":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsExpanded", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_49_NavigationViewItem_IsExpanded;
                    member.Setter = set_49_NavigationViewItem_IsExpanded;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.MenuItems":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "MenuItems", "System.Collections.Generic.IList`1<Object>");
                    member.SetIsDependencyProperty();
                    member.Getter = get_50_NavigationViewItem_MenuItems;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.MenuItemsSource":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "MenuItemsSource", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_51_NavigationViewItem_MenuItemsSource;
                    member.Setter = set_51_NavigationViewItem_MenuItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.SelectsOnInvoked":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "SelectsOnInvoked", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_52_NavigationViewItem_SelectsOnInvoked;
                    member.Setter = set_52_NavigationViewItem_SelectsOnInvoked;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItemBase.IsSelected":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsSelected", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_53_NavigationViewItemBase_IsSelected;
                    member.Setter = set_53_NavigationViewItemBase_IsSelected;
                    break;
                case "TalbeLio.App.Services.Loc.Key":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Services.Loc");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Key", "String");
                    member.Getter = get_54_Loc_Key;
                    member.Setter = set_54_Loc_Key;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.ExpandDirection":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ExpandDirection", "Microsoft.UI.Xaml.Controls.ExpandDirection");
                    member.SetIsDependencyProperty();
                    member.Getter = get_55_Expander_ExpandDirection;
                    member.Setter = set_55_Expander_ExpandDirection;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.Header":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Header", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_56_Expander_Header;
                    member.Setter = set_56_Expander_Header;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.HeaderTemplate":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    member.SetIsDependencyProperty();
                    member.Getter = get_57_Expander_HeaderTemplate;
                    member.Setter = set_57_Expander_HeaderTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.HeaderTemplateSelector":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "HeaderTemplateSelector", "Microsoft.UI.Xaml.Controls.DataTemplateSelector");
                    member.SetIsDependencyProperty();
                    member.Getter = get_58_Expander_HeaderTemplateSelector;
                    member.Setter = set_58_Expander_HeaderTemplateSelector;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.IsExpanded":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsExpanded", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_59_Expander_IsExpanded;
                    member.Setter = set_59_Expander_IsExpanded;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.TemplateSettings":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings");
                    member.Getter = get_60_Expander_TemplateSettings;
                    member.SetIsReadOnly();
                    break;
                case "Windows.UI.Color.A":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "A", "Byte");
                    member.Getter = get_61_Color_A;
                    member.Setter = set_61_Color_A;
                    break;
                case "Windows.UI.Color.R":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "R", "Byte");
                    member.Getter = get_62_Color_R;
                    member.Setter = set_62_Color_R;
                    break;
                case "Windows.UI.Color.G":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "G", "Byte");
                    member.Getter = get_63_Color_G;
                    member.Setter = set_63_Color_G;
                    break;
                case "Windows.UI.Color.B":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "B", "Byte");
                    member.Getter = get_64_Color_B;
                    member.Setter = set_64_Color_B;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.TopLeft":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "TopLeft", "Double");
                    member.Getter = get_65_CornerRadius_TopLeft;
                    member.Setter = set_65_CornerRadius_TopLeft;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.TopRight":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "TopRight", "Double");
                    member.Getter = get_66_CornerRadius_TopRight;
                    member.Setter = set_66_CornerRadius_TopRight;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.BottomRight":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "BottomRight", "Double");
                    member.Getter = get_67_CornerRadius_BottomRight;
                    member.Setter = set_67_CornerRadius_BottomRight;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.BottomLeft":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "BottomLeft", "Double");
                    member.Getter = get_68_CornerRadius_BottomLeft;
                    member.Setter = set_68_CornerRadius_BottomLeft;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Left":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Left", "Double");
                    member.Getter = get_69_Thickness_Left;
                    member.Setter = set_69_Thickness_Left;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Top":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Top", "Double");
                    member.Getter = get_70_Thickness_Top;
                    member.Setter = set_70_Thickness_Top;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Right":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Right", "Double");
                    member.Getter = get_71_Thickness_Right;
                    member.Setter = set_71_Thickness_Right;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Bottom":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Bottom", "Double");
                    member.Getter = get_72_Thickness_Bottom;
                    member.Setter = set_72_Thickness_Bottom;
                    break;
                case "TalbeLio.App.Views.AboutPage.VersionText":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Views.AboutPage");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "VersionText", "String");
                    member.Getter = get_73_AboutPage_VersionText;
                    member.SetIsReadOnly();
                    break;
                case "TalbeLio.App.Views.AboutPage.RulePackText":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Views.AboutPage");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "RulePackText", "String");
                    member.Getter = get_74_AboutPage_RulePackText;
                    member.SetIsReadOnly();
                    break;
                case "TalbeLio.App.Views.AboutPage.HelpUri":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Views.AboutPage");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "HelpUri", "System.Uri");
                    member.Getter = get_75_AboutPage_HelpUri;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.Content":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Content", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_76_InfoBar_Content;
                    member.Setter = set_76_InfoBar_Content;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.IsOpen":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsOpen", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_77_InfoBar_IsOpen;
                    member.Setter = set_77_InfoBar_IsOpen;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.Severity":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Severity", "Microsoft.UI.Xaml.Controls.InfoBarSeverity");
                    member.SetIsDependencyProperty();
                    member.Getter = get_78_InfoBar_Severity;
                    member.Setter = set_78_InfoBar_Severity;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.Message":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Message", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_79_InfoBar_Message;
                    member.Setter = set_79_InfoBar_Message;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.IsClosable":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsClosable", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_80_InfoBar_IsClosable;
                    member.Setter = set_80_InfoBar_IsClosable;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.ActionButton":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ActionButton", "Microsoft.UI.Xaml.Controls.Primitives.ButtonBase");
                    member.SetIsDependencyProperty();
                    member.Getter = get_81_InfoBar_ActionButton;
                    member.Setter = set_81_InfoBar_ActionButton;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommand":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "CloseButtonCommand", "System.Windows.Input.ICommand");
                    member.SetIsDependencyProperty();
                    member.Getter = get_82_InfoBar_CloseButtonCommand;
                    member.Setter = set_82_InfoBar_CloseButtonCommand;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommandParameter":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "CloseButtonCommandParameter", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_83_InfoBar_CloseButtonCommandParameter;
                    member.Setter = set_83_InfoBar_CloseButtonCommandParameter;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonStyle":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "CloseButtonStyle", "Microsoft.UI.Xaml.Style");
                    member.SetIsDependencyProperty();
                    member.Getter = get_84_InfoBar_CloseButtonStyle;
                    member.Setter = set_84_InfoBar_CloseButtonStyle;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.ContentTemplate":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ContentTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    member.SetIsDependencyProperty();
                    member.Getter = get_85_InfoBar_ContentTemplate;
                    member.Setter = set_85_InfoBar_ContentTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.IconSource":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IconSource", "Microsoft.UI.Xaml.Controls.IconSource");
                    member.SetIsDependencyProperty();
                    member.Getter = get_86_InfoBar_IconSource;
                    member.Setter = set_86_InfoBar_IconSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.IsIconVisible":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsIconVisible", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_87_InfoBar_IsIconVisible;
                    member.Setter = set_87_InfoBar_IsIconVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.TemplateSettings":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings");
                    member.SetIsDependencyProperty();
                    member.Getter = get_88_InfoBar_TemplateSettings;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.Title":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Title", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_89_InfoBar_Title;
                    member.Setter = set_89_InfoBar_Title;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.IsIndeterminate":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsIndeterminate", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_90_ProgressBar_IsIndeterminate;
                    member.Setter = set_90_ProgressBar_IsIndeterminate;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.ShowError":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ShowError", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_91_ProgressBar_ShowError;
                    member.Setter = set_91_ProgressBar_ShowError;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.ShowPaused":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ShowPaused", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_92_ProgressBar_ShowPaused;
                    member.Setter = set_92_ProgressBar_ShowPaused;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.TemplateSettings":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings");
                    member.Getter = get_93_ProgressBar_TemplateSettings;
                    member.SetIsReadOnly();
                    break;
                case "TalbeLio.App.Views.AppsPage.ViewModel":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Views.AppsPage");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ViewModel", "TalbeLio.App.ViewModels.AppsViewModel");
                    member.Getter = get_94_AppsPage_ViewModel;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.IsActive":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsActive", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_95_ProgressRing_IsActive;
                    member.Setter = set_95_ProgressRing_IsActive;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.IsIndeterminate":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsIndeterminate", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_96_ProgressRing_IsIndeterminate;
                    member.Setter = set_96_ProgressRing_IsIndeterminate;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.Maximum":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Maximum", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_97_ProgressRing_Maximum;
                    member.Setter = set_97_ProgressRing_Maximum;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.Minimum":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Minimum", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_98_ProgressRing_Minimum;
                    member.Setter = set_98_ProgressRing_Minimum;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.TemplateSettings":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings");
                    member.Getter = get_99_ProgressRing_TemplateSettings;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.Value":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Value", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_100_ProgressRing_Value;
                    member.Setter = set_100_ProgressRing_Value;
                    break;
                case "TalbeLio.App.Views.BrowserPrivacyPage.ViewModel":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Views.BrowserPrivacyPage");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ViewModel", "TalbeLio.App.ViewModels.BrowserPrivacyViewModel");
                    member.Getter = get_101_BrowserPrivacyPage_ViewModel;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.BreadcrumbBar.ItemsSource":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.BreadcrumbBar");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ItemsSource", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_102_BreadcrumbBar_ItemsSource;
                    member.Setter = set_102_BreadcrumbBar_ItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.BreadcrumbBar.ItemTemplate":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.BreadcrumbBar");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ItemTemplate", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_103_BreadcrumbBar_ItemTemplate;
                    member.Setter = set_103_BreadcrumbBar_ItemTemplate;
                    break;
                case "TalbeLio.App.Views.DiskMapPage.ViewModel":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Views.DiskMapPage");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ViewModel", "TalbeLio.App.ViewModels.DiskMapViewModel");
                    member.Getter = get_104_DiskMapPage_ViewModel;
                    member.SetIsReadOnly();
                    break;
                case "TalbeLio.App.Views.DuplicatesPage.ViewModel":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Views.DuplicatesPage");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ViewModel", "TalbeLio.App.ViewModels.DuplicatesViewModel");
                    member.Getter = get_105_DuplicatesPage_ViewModel;
                    member.SetIsReadOnly();
                    break;
                case "TalbeLio.App.Views.HistoryPage.ViewModel":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Views.HistoryPage");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ViewModel", "TalbeLio.App.ViewModels.HistoryViewModel");
                    member.Getter = get_106_HistoryPage_ViewModel;
                    member.SetIsReadOnly();
                    break;
                case "TalbeLio.App.Views.HomePage.ViewModel":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Views.HomePage");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ViewModel", "TalbeLio.App.ViewModels.HomeViewModel");
                    member.Getter = get_107_HomePage_ViewModel;
                    member.SetIsReadOnly();
                    break;
                case "TalbeLio.App.Views.LinkPage.ViewModel":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Views.LinkPage");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ViewModel", "TalbeLio.App.ViewModels.LinkViewModel");
                    member.Getter = get_108_LinkPage_ViewModel;
                    member.SetIsReadOnly();
                    break;
                case "TalbeLio.App.Views.PerformancePage.ViewModel":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Views.PerformancePage");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ViewModel", "TalbeLio.App.ViewModels.PerformanceViewModel");
                    member.Getter = get_109_PerformancePage_ViewModel;
                    member.SetIsReadOnly();
                    break;
                case "TalbeLio.App.Views.ResourcesPage.ViewModel":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Views.ResourcesPage");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ViewModel", "TalbeLio.App.ViewModels.ResourcesViewModel");
                    member.Getter = get_110_ResourcesPage_ViewModel;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.Target":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Target", "Microsoft.UI.Xaml.FrameworkElement");
                    member.SetIsDependencyProperty();
                    member.Getter = get_111_TeachingTip_Target;
                    member.Setter = set_111_TeachingTip_Target;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.Title":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Title", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_112_TeachingTip_Title;
                    member.Setter = set_112_TeachingTip_Title;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.Subtitle":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Subtitle", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_113_TeachingTip_Subtitle;
                    member.Setter = set_113_TeachingTip_Subtitle;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.PreferredPlacement":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "PreferredPlacement", "Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode");
                    member.SetIsDependencyProperty();
                    member.Getter = get_114_TeachingTip_PreferredPlacement;
                    member.Setter = set_114_TeachingTip_PreferredPlacement;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.IsLightDismissEnabled":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsLightDismissEnabled", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_115_TeachingTip_IsLightDismissEnabled;
                    member.Setter = set_115_TeachingTip_IsLightDismissEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.CloseButtonContent":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "CloseButtonContent", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_116_TeachingTip_CloseButtonContent;
                    member.Setter = set_116_TeachingTip_CloseButtonContent;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.ActionButtonCommand":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ActionButtonCommand", "System.Windows.Input.ICommand");
                    member.SetIsDependencyProperty();
                    member.Getter = get_117_TeachingTip_ActionButtonCommand;
                    member.Setter = set_117_TeachingTip_ActionButtonCommand;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.ActionButtonCommandParameter":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ActionButtonCommandParameter", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_118_TeachingTip_ActionButtonCommandParameter;
                    member.Setter = set_118_TeachingTip_ActionButtonCommandParameter;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.ActionButtonContent":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ActionButtonContent", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_119_TeachingTip_ActionButtonContent;
                    member.Setter = set_119_TeachingTip_ActionButtonContent;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.ActionButtonStyle":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ActionButtonStyle", "Microsoft.UI.Xaml.Style");
                    member.SetIsDependencyProperty();
                    member.Getter = get_120_TeachingTip_ActionButtonStyle;
                    member.Setter = set_120_TeachingTip_ActionButtonStyle;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.CloseButtonCommand":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "CloseButtonCommand", "System.Windows.Input.ICommand");
                    member.SetIsDependencyProperty();
                    member.Getter = get_121_TeachingTip_CloseButtonCommand;
                    member.Setter = set_121_TeachingTip_CloseButtonCommand;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.CloseButtonCommandParameter":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "CloseButtonCommandParameter", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_122_TeachingTip_CloseButtonCommandParameter;
                    member.Setter = set_122_TeachingTip_CloseButtonCommandParameter;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.CloseButtonStyle":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "CloseButtonStyle", "Microsoft.UI.Xaml.Style");
                    member.SetIsDependencyProperty();
                    member.Getter = get_123_TeachingTip_CloseButtonStyle;
                    member.Setter = set_123_TeachingTip_CloseButtonStyle;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.HeroContent":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "HeroContent", "Microsoft.UI.Xaml.UIElement");
                    member.SetIsDependencyProperty();
                    member.Getter = get_124_TeachingTip_HeroContent;
                    member.Setter = set_124_TeachingTip_HeroContent;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.HeroContentPlacement":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "HeroContentPlacement", "Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode");
                    member.SetIsDependencyProperty();
                    member.Getter = get_125_TeachingTip_HeroContentPlacement;
                    member.Setter = set_125_TeachingTip_HeroContentPlacement;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.IconSource":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IconSource", "Microsoft.UI.Xaml.Controls.IconSource");
                    member.SetIsDependencyProperty();
                    member.Getter = get_126_TeachingTip_IconSource;
                    member.Setter = set_126_TeachingTip_IconSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.IsOpen":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsOpen", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_127_TeachingTip_IsOpen;
                    member.Setter = set_127_TeachingTip_IsOpen;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.PlacementMargin":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "PlacementMargin", "Microsoft.UI.Xaml.Thickness");
                    member.SetIsDependencyProperty();
                    member.Getter = get_128_TeachingTip_PlacementMargin;
                    member.Setter = set_128_TeachingTip_PlacementMargin;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.ShouldConstrainToRootBounds":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ShouldConstrainToRootBounds", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_129_TeachingTip_ShouldConstrainToRootBounds;
                    member.Setter = set_129_TeachingTip_ShouldConstrainToRootBounds;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.TailVisibility":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "TailVisibility", "Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility");
                    member.SetIsDependencyProperty();
                    member.Getter = get_130_TeachingTip_TailVisibility;
                    member.Setter = set_130_TeachingTip_TailVisibility;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.TemplateSettings":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.TeachingTipTemplateSettings");
                    member.SetIsDependencyProperty();
                    member.Getter = get_131_TeachingTip_TemplateSettings;
                    member.SetIsReadOnly();
                    break;
                case "TalbeLio.App.Views.ResultsPage.ViewModel":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Views.ResultsPage");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ViewModel", "TalbeLio.App.ViewModels.ResultsViewModel");
                    member.Getter = get_132_ResultsPage_ViewModel;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Minimum":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Minimum", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_133_NumberBox_Minimum;
                    member.Setter = set_133_NumberBox_Minimum;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Maximum":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Maximum", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_134_NumberBox_Maximum;
                    member.Setter = set_134_NumberBox_Maximum;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.SpinButtonPlacementMode":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "SpinButtonPlacementMode", "Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode");
                    member.SetIsDependencyProperty();
                    member.Getter = get_135_NumberBox_SpinButtonPlacementMode;
                    member.Setter = set_135_NumberBox_SpinButtonPlacementMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Value":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Value", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_136_NumberBox_Value;
                    member.Setter = set_136_NumberBox_Value;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.AcceptsExpression":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "AcceptsExpression", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_137_NumberBox_AcceptsExpression;
                    member.Setter = set_137_NumberBox_AcceptsExpression;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Description":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Description", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_138_NumberBox_Description;
                    member.Setter = set_138_NumberBox_Description;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Header":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Header", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_139_NumberBox_Header;
                    member.Setter = set_139_NumberBox_Header;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.HeaderTemplate":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    member.SetIsDependencyProperty();
                    member.Getter = get_140_NumberBox_HeaderTemplate;
                    member.Setter = set_140_NumberBox_HeaderTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.IsWrapEnabled":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsWrapEnabled", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_141_NumberBox_IsWrapEnabled;
                    member.Setter = set_141_NumberBox_IsWrapEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.LargeChange":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "LargeChange", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_142_NumberBox_LargeChange;
                    member.Setter = set_142_NumberBox_LargeChange;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.NumberFormatter":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "NumberFormatter", "Windows.Globalization.NumberFormatting.INumberFormatter2");
                    member.SetIsDependencyProperty();
                    member.Getter = get_143_NumberBox_NumberFormatter;
                    member.Setter = set_143_NumberBox_NumberFormatter;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.PlaceholderText":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "PlaceholderText", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_144_NumberBox_PlaceholderText;
                    member.Setter = set_144_NumberBox_PlaceholderText;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.PreventKeyboardDisplayOnProgrammaticFocus":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "PreventKeyboardDisplayOnProgrammaticFocus", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_145_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus;
                    member.Setter = set_145_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.SelectionFlyout":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "SelectionFlyout", "Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase");
                    member.SetIsDependencyProperty();
                    member.Getter = get_146_NumberBox_SelectionFlyout;
                    member.Setter = set_146_NumberBox_SelectionFlyout;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.SelectionHighlightColor":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "SelectionHighlightColor", "Microsoft.UI.Xaml.Media.SolidColorBrush");
                    member.SetIsDependencyProperty();
                    member.Getter = get_147_NumberBox_SelectionHighlightColor;
                    member.Setter = set_147_NumberBox_SelectionHighlightColor;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.SmallChange":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "SmallChange", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_148_NumberBox_SmallChange;
                    member.Setter = set_148_NumberBox_SmallChange;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Text":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Text", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_149_NumberBox_Text;
                    member.Setter = set_149_NumberBox_Text;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.TextReadingOrder":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "TextReadingOrder", "Microsoft.UI.Xaml.TextReadingOrder");
                    member.SetIsDependencyProperty();
                    member.Getter = get_150_NumberBox_TextReadingOrder;
                    member.Setter = set_150_NumberBox_TextReadingOrder;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.ValidationMode":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ValidationMode", "Microsoft.UI.Xaml.Controls.NumberBoxValidationMode");
                    member.SetIsDependencyProperty();
                    member.Getter = get_151_NumberBox_ValidationMode;
                    member.Setter = set_151_NumberBox_ValidationMode;
                    break;
                case "TalbeLio.App.Views.SettingsPage.ViewModel":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Views.SettingsPage");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ViewModel", "TalbeLio.App.ViewModels.SettingsViewModel");
                    member.Getter = get_152_SettingsPage_ViewModel;
                    member.SetIsReadOnly();
                    break;
                case "TalbeLio.App.Views.StartupPage.ViewModel":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Views.StartupPage");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ViewModel", "TalbeLio.App.ViewModels.StartupViewModel");
                    member.Getter = get_153_StartupPage_ViewModel;
                    member.SetIsReadOnly();
                    break;
                case "TalbeLio.App.Views.UpdatesPage.ViewModel":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TalbeLio.App.Views.UpdatesPage");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "ViewModel", "TalbeLio.App.ViewModels.UpdatesViewModel");
                    member.Getter = get_154_UpdatesPage_ViewModel;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Children":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Children", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");
                    member.Getter = get_155_TreeViewNode_Children;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Content":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Content", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_156_TreeViewNode_Content;
                    member.Setter = set_156_TreeViewNode_Content;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Depth":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Depth", "Int32");
                    member.SetIsDependencyProperty();
                    member.Getter = get_157_TreeViewNode_Depth;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasChildren":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "HasChildren", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_158_TreeViewNode_HasChildren;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasUnrealizedChildren":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "HasUnrealizedChildren", "Boolean");
                    member.Getter = get_159_TreeViewNode_HasUnrealizedChildren;
                    member.Setter = set_159_TreeViewNode_HasUnrealizedChildren;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.IsExpanded":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "IsExpanded", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_160_TreeViewNode_IsExpanded;
                    member.Setter = set_160_TreeViewNode_IsExpanded;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Parent":
                    _ = (global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    member = new global::TalbeLio.App.TalbeLio_App_XamlTypeInfo.XamlMember(this, "Parent", "Microsoft.UI.Xaml.Controls.TreeViewNode");
                    member.Getter = get_161_TreeViewNode_Parent;
                    member.SetIsReadOnly();
                    break;
            }
            return member;
        }
    }
}
#pragma warning restore 1591
