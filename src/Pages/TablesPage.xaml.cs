/*
 * Builds the restaurant tables screen in code: a header with a status line and a refresh button, a
 * four-column grid of table cards, and two overlays, one for checking out a table and one for
 * previewing the printed ticket. InitializeComponent creates every element, binds each one by
 * property name to TablesViewModel and stores references in the private fields. The constructor
 * then rebinds those same fields with typed lambda bindings. The view model passed to the
 * constructor becomes the BindingContext before the tree is built, and OnAppearing asks it to
 * initialize. The two nested template classes build one visual per item as the collection views
 * realize items, reading colors and converters from the page or application resources.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using RestaurantPosMAUI.ViewModels;
using System.Windows.Input;
using CommunityToolkit.Maui.Converters;
using RestaurantPosMAUI.Helpers;

namespace RestaurantPosMAUI.Pages;

public partial class TablesPage : ContentPage
{
#nullable disable
	// The page itself and the elements that the constructor binds, set by InitializeComponent.
	private TablesPage TablesPageRoot;
	private Label StatusLabel;
	private Button RefreshButton;
	private CollectionView TablesCollectionView;
	private Grid CheckoutOverlay;
	private Label CheckoutTableLabel;
	private Label CheckoutOrderLabel;
	private CollectionView CheckoutItemsCollectionView;
	private Label CheckoutTotalLabel;
	private Button CashPaymentButton;
	private Button CardPaymentButton;
	private VerticalStackLayout CashPaymentPanel;
	private Entry CashReceivedEntry;
	private Label CashChangeLabel;
	private Label CheckoutErrorLabel;
	private Button CloseCheckoutButton;
	private Button ConfirmPaymentButton;
	private ActivityIndicator CheckoutBusyIndicator;
	private Grid TicketPreviewOverlay;
	private Label TicketPreviewLabel;
	private Label PrintStatusLabel;
	private Button RetryPrintButton;
	private Button CloseTicketPreviewButton;
	/// <summary>
	/// These rows and labels are created and assigned in the middle of InitializeComponent, unlike
	/// the other fields, which are assigned together at its end.
	/// </summary>
	private HorizontalStackLayout CashSelectedPaymentRow;
	private HorizontalStackLayout CardSelectedPaymentRow;
	private Label CashSelectedPaymentLabel;
	private Label CardSelectedPaymentLabel;
#nullable restore

	/// <summary>
	/// Creates the whole visual tree in one pass and must finish before any field above is read.
	/// The page registers itself as "TablesPageRoot" in a name scope that is reused if present or
	/// created if not, and that same scope goes to both item templates. The order of
	/// rootGrid.Children.Add sets the drawing order: the tables card first, then the checkout
	/// overlay, then the ticket overlay. Each later overlay therefore draws over the earlier ones
	/// when both are visible.
	/// </summary>
	[MemberNotNull(nameof(TablesPageRoot))]
	private void InitializeComponent()
	{
		var nameScope = (NameScope)(NameScope.GetNameScope(this) ?? new NameScope());
		NameScope.SetNameScope(this, nameScope);
		((INameScope)nameScope).RegisterName("TablesPageRoot", this);
		if (StyleId is null)
			StyleId = "TablesPageRoot";
		TablesPageRoot = this;

		Shell.SetNavBarIsVisible(this, false);
		SetValue(VisualElement.BackgroundColorProperty, GetStaticResource("PageBackground"));

		var rootGrid = new Grid
		{
			RowDefinitions =
			{
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Star),
			},
			Padding = new Thickness(16),
			RowSpacing = 16,
		};

		// Header
		var headerGrid = new Grid
		{
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto),
			},
			ColumnSpacing = 12,
		};
		Grid.SetRow(headerGrid, 0);

		var menuButton = new Button
		{
			Text = "☰",
			TextColor = Colors.White,
			FontSize = 18,
			CornerRadius = 12,
			WidthRequest = 44,
			HeightRequest = 44,
			Padding = new Thickness(0),
			VerticalOptions = LayoutOptions.Center,
		};
		Grid.SetColumn(menuButton, 0);
		menuButton.Clicked += OnToggleMenuClicked;
		menuButton.SetValue(VisualElement.BackgroundColorProperty, GetStaticResource("Primary"));
		headerGrid.Children.Add(menuButton);

		var titleStack = new VerticalStackLayout
		{
			Spacing = 2,
		};
		Grid.SetColumn(titleStack, 1);

		var titleLabel = new Label
		{
			Text = "Mesas",
			FontFamily = "PoppinsBold",
			FontSize = 24,
		};
		titleLabel.SetValue(Label.TextColorProperty, GetStaticResource("PrimaryText"));
		titleStack.Children.Add(titleLabel);

		var statusLabel = new Label
		{
			FontSize = 13,
		};
		statusLabel.SetBinding(Label.TextProperty, nameof(TablesViewModel.StatusMessage));
		statusLabel.SetValue(Label.TextColorProperty, GetStaticResource("SecondaryText"));
		titleStack.Children.Add(statusLabel);
		headerGrid.Children.Add(titleStack);

		var refreshButton = new Button
		{
			Text = "Actualizar",
			TextColor = Colors.White,
			FontFamily = "PoppinsBold",
			CornerRadius = 12,
			HeightRequest = 44,
			Padding = new Thickness(18, 0),
			VerticalOptions = LayoutOptions.Center,
		};
		Grid.SetColumn(refreshButton, 2);
		refreshButton.SetBinding(Button.CommandProperty, nameof(TablesViewModel.RefreshCommand));
		refreshButton.SetValue(VisualElement.BackgroundColorProperty, GetStaticResource("Primary"));
		headerGrid.Children.Add(refreshButton);
		rootGrid.Children.Add(headerGrid);

		// Tables
		var tablesBorder = new Border
		{
			StrokeThickness = 1,
			Padding = new Thickness(16),
			StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
			Shadow = new Shadow
			{
				Brush = new SolidColorBrush(Color.FromRgb(31, 41, 55)),
				Radius = 14f,
				Opacity = 0.06f,
				Offset = new Point(0, 4),
			},
		};
		Grid.SetRow(tablesBorder, 1);
		tablesBorder.SetValue(VisualElement.BackgroundColorProperty, GetStaticResource("CardBackground"));
		tablesBorder.SetValue(Border.StrokeProperty, GetStaticResource("BorderColor"));

		var tablesView = new CollectionView
		{
			SelectionMode = SelectionMode.None,
			ItemsLayout = new GridItemsLayout(ItemsLayoutOrientation.Vertical)
			{
				Span = 4,
				HorizontalItemSpacing = 12,
				VerticalItemSpacing = 12,
			},
		};
		tablesView.SetBinding(ItemsView.ItemsSourceProperty, nameof(TablesViewModel.Tables));

		var tablesTemplate = new DataTemplate();
		tablesTemplate.LoadTemplate = new TableCardTemplate
		{
			_scope0 = nameScope,
			_scope1 = nameScope,
			_scope2 = nameScope,
			_scope3 = nameScope,
			_scope4 = nameScope,
			_scope5 = nameScope,
			_scope6 = nameScope,
			_scope7 = nameScope,
			_scope8 = nameScope,
			_scope9 = nameScope,
			_scope10 = nameScope,
			_scope11 = nameScope,
			_scope12 = nameScope,
			_scope13 = nameScope,
			_scope14 = nameScope,
			_scope15 = nameScope,
			_scope16 = nameScope,
			_scope17 = nameScope,
			_scope18 = nameScope,
			_scope19 = nameScope,
			_scope20 = nameScope,
			_scope21 = nameScope,
			_scope22 = nameScope,
			_scope23 = nameScope,
			_scope24 = nameScope,
			_scope25 = nameScope,
			_scope26 = nameScope,
			_scope27 = nameScope,
			_scope28 = nameScope,
			_scope29 = nameScope,
			_scope30 = nameScope,
			_scope31 = nameScope,
			_scope32 = nameScope,
			_scope33 = nameScope,
			_scope34 = nameScope,
			_scope35 = nameScope,
			_scope36 = nameScope,
			_scope37 = nameScope,
			_scope38 = nameScope,
			_scope39 = nameScope,
			_scope40 = nameScope,
			_scope41 = nameScope,
			_scope42 = nameScope,
			_scope43 = nameScope,
			_scope44 = nameScope,
			_scope45 = nameScope,
			_scope46 = nameScope,
			_scope47 = nameScope,
			_scope48 = nameScope,
			_scope49 = nameScope,
			_scope50 = nameScope,
			_scope51 = nameScope,
			_scope52 = nameScope,
			_scope53 = nameScope,
			_scope54 = nameScope,
			_scope55 = nameScope,
			_scope56 = nameScope,
			_scope57 = nameScope,
			_scope58 = nameScope,
			_scope59 = nameScope,
			_scope60 = nameScope,
			_scope61 = nameScope,
			_scope62 = nameScope,
			_scope63 = nameScope,
			_scope64 = nameScope,
			_scope65 = nameScope,
			_scope66 = nameScope,
			_scope67 = nameScope,
			_scope68 = nameScope,
			_scope69 = nameScope,
			_scope70 = nameScope,
			_scope71 = nameScope,
			_scope72 = nameScope,
			_scope73 = nameScope,
			_scope74 = nameScope,
			_scope75 = nameScope,
			_scope76 = nameScope,
			_scope77 = nameScope,
			_scope78 = nameScope,
			_scope79 = nameScope,
			_scope80 = nameScope,
			_scope81 = nameScope,
			_scope82 = nameScope,
			_scope83 = nameScope,
			_scope84 = nameScope,
			_scope85 = nameScope,
			_scope86 = nameScope,
			_scope87 = nameScope,
			_scope88 = nameScope,
			_scope89 = nameScope,
			_scope90 = nameScope,
			_scope91 = nameScope,
			_scope92 = nameScope,
			_scope93 = nameScope,
			_scope94 = nameScope,
			_scope95 = nameScope,
			_scope96 = nameScope,
			_scope97 = nameScope,
			_scope98 = nameScope,
			_scope99 = nameScope,
			_scope100 = nameScope,
			_scope101 = nameScope,
			_scope102 = nameScope,
			_scope103 = nameScope,
			_scope104 = nameScope,
			_scope105 = nameScope,
			_scope106 = nameScope,
			_scope107 = nameScope,
			_scope108 = nameScope,
			_scope109 = nameScope,
			_scope110 = nameScope,
			_scope111 = nameScope,
			_scope112 = nameScope,
			_scope113 = nameScope,
			_scope114 = nameScope,
			_scope115 = nameScope,
			_scope116 = nameScope,
			_scope117 = nameScope,
			_scope118 = nameScope,
			_scope119 = nameScope,
			_scope120 = nameScope,
			_scope121 = nameScope,
			_scope122 = nameScope,
			_scope123 = nameScope,
			_scope124 = nameScope,
			_scope125 = nameScope,
			_scope126 = nameScope,
			_scope127 = nameScope,
			_scope128 = nameScope,
			_scope129 = nameScope,
			_scope130 = nameScope,
			_scope131 = nameScope,
			_scope132 = nameScope,
			_scope133 = nameScope,
			_scope134 = nameScope,
			_scope135 = nameScope,
			_scope136 = nameScope,
			_scope137 = nameScope,
			_scope138 = nameScope,
			_scope139 = nameScope,
			_scope140 = nameScope,
			_scope141 = nameScope,
			_scope142 = nameScope,
			_scope143 = nameScope,
			_scope144 = nameScope,
			_scope145 = nameScope,
			_scope146 = nameScope,
			_scope147 = nameScope,
			_scope148 = nameScope,
			_scope149 = nameScope,
			_scope150 = nameScope,
			_scope151 = nameScope,
			_scope152 = nameScope,
			_scope153 = nameScope,
			_scope154 = nameScope,
			_scope155 = nameScope,
			_scope156 = nameScope,
			_scope157 = nameScope,
			_scope158 = nameScope,
			_scope159 = nameScope,
			_scope160 = nameScope,
			_scope161 = nameScope,
			_scope162 = nameScope,
			_scope163 = nameScope,
			_scope164 = nameScope,
			_scope165 = nameScope,
			_scope166 = nameScope,
			_scope167 = nameScope,
			_scope168 = nameScope,
			_scope169 = nameScope,
			_scope170 = nameScope,
			_scope171 = nameScope,
			_scope172 = nameScope,
			_scope173 = nameScope,
			_scope174 = nameScope,
			_scope175 = nameScope,
			_scope176 = nameScope,
			_scope177 = nameScope,
			_scope178 = nameScope,
			_scope179 = nameScope,
			_scope180 = nameScope,
			_scope181 = nameScope,
			_scope182 = nameScope,
			_scope183 = nameScope,
			_scope184 = nameScope,
			_scope185 = nameScope,
			_scope186 = nameScope,
			_scope187 = nameScope,
			_scope188 = nameScope,
			_scope189 = nameScope,
			_scope190 = nameScope,
			_scope191 = nameScope,
			_scope192 = nameScope,
			_scope193 = nameScope,
			_scope194 = nameScope,
			_scope195 = nameScope,
			_scope196 = nameScope,
			_scope197 = nameScope,
			_scope198 = nameScope,
			_scope199 = nameScope,
			_scope200 = nameScope,
			_scope201 = nameScope,
			_scope202 = nameScope,
			_scope203 = nameScope,
			_scope204 = nameScope,
			_scope205 = nameScope,
			_scope206 = nameScope,
			_scope207 = nameScope,
			_scope208 = nameScope,
			_scope209 = nameScope,
			_scope210 = nameScope,
			_scope211 = nameScope,
			_scope212 = nameScope,
			_scope213 = nameScope,
			_scope214 = nameScope,
			_scope215 = nameScope,
			_scope216 = nameScope,
			_scope217 = nameScope,
			_scope218 = nameScope,
			_scope219 = nameScope,
			_scope220 = nameScope,
			_scope221 = nameScope,
			_scope222 = nameScope,
			_scope223 = nameScope,
			_scope224 = nameScope,
			_scope225 = nameScope,
			_scope226 = nameScope,
			_scope227 = nameScope,
			_scope228 = nameScope,
			_scope229 = nameScope,
			_scope230 = nameScope,
			_scope231 = nameScope,
			_scope232 = nameScope,
			_scope233 = nameScope,
			_scope234 = nameScope,
			_scope235 = nameScope,
			_scope236 = nameScope,
			_scope237 = nameScope,
			_scope238 = nameScope,
			_scope239 = nameScope,
			_scope240 = nameScope,
			_scope241 = nameScope,
			_scope242 = nameScope,
			_scope243 = nameScope,
			_scope244 = nameScope,
			_scope245 = nameScope,
			_scope246 = nameScope,
			_scope247 = nameScope,
			_scope248 = nameScope,
			_scope249 = nameScope,
			_scope250 = nameScope,
			_scope251 = nameScope,
			_scope252 = nameScope,
			_scope253 = nameScope,
			_scope254 = nameScope,
			_scope255 = nameScope,
			_scope256 = nameScope,
			_scope257 = nameScope,
			_scope258 = nameScope,
			_scope259 = nameScope,
			_scope260 = nameScope,
			_scope261 = nameScope,
			_scope262 = nameScope,
			_scope263 = nameScope,
			_scope264 = nameScope,
			_scope265 = nameScope,
			_scope266 = nameScope,
			_scope267 = nameScope,
			_scope268 = nameScope,
			_scope269 = nameScope,
			_scope270 = nameScope,
			_scope271 = nameScope,
			_scope272 = nameScope,
			_scope273 = nameScope,
			_scope274 = nameScope,
			_scope275 = nameScope,
			_scope276 = nameScope,
			_scope277 = nameScope,
			_scope278 = nameScope,
			_scope279 = nameScope,
			_scope280 = nameScope,
			_scope281 = nameScope,
			_scope282 = nameScope,
			_scope283 = nameScope,
			_scope284 = nameScope,
			_scope285 = nameScope,
			_scope286 = nameScope,
			_scope287 = nameScope,
			_scope288 = nameScope,
			_scope289 = nameScope,
			_scope290 = nameScope,
			_scope291 = nameScope,
			_scope292 = nameScope,
			_scope293 = nameScope,
			_scope294 = nameScope,
			_scope295 = nameScope,
			_scope296 = nameScope,
			_scope297 = nameScope,
			_scope298 = nameScope,
			_scope299 = nameScope,
			_scope300 = nameScope,
			_scope301 = nameScope,
			_scope302 = nameScope,
			_scope303 = nameScope,
			_scope304 = nameScope,
			_scope305 = nameScope,
			_scope306 = nameScope,
			_scope307 = nameScope,
			_scope308 = nameScope,
			_scope309 = nameScope,
			_scope310 = nameScope,
			_scope311 = nameScope,
			_scope312 = nameScope,
			_scope313 = nameScope,
			_scope314 = nameScope,
			_scope315 = nameScope,
			_scope316 = nameScope,
			_scope317 = nameScope,
			_scope318 = nameScope,
			_scope319 = nameScope,
			_scope320 = nameScope,
			_scope321 = nameScope,
			_scope322 = nameScope,
			_scope323 = nameScope,
			_scope324 = nameScope,
			_scope325 = nameScope,
			_scope326 = nameScope,
			_scope327 = nameScope,
			_scope328 = nameScope,
			_scope329 = nameScope,
			_scope330 = nameScope,
			_scope331 = nameScope,
			_scope332 = nameScope,
			_scope333 = nameScope,
			_scope334 = nameScope,
			_scope335 = nameScope,
			_scope336 = nameScope,
			_scope337 = nameScope,
			_scope338 = nameScope,
			_scope339 = nameScope,
			_scope340 = nameScope,
			_scope341 = nameScope,
			_scope342 = nameScope,
			_scope343 = nameScope,
			_scope344 = nameScope,
			_scope345 = nameScope,
			_scope346 = nameScope,
			_scope347 = nameScope,
			_scope348 = nameScope,
			_scope349 = nameScope,
			_scope350 = nameScope,
			_scope351 = nameScope,
			_scope352 = nameScope,
			_scope353 = nameScope,
			_scope354 = nameScope,
			_scope355 = nameScope,
			_scope356 = nameScope,
			_scope357 = nameScope,
			_scope358 = nameScope,
			_scope359 = nameScope,
			_scope360 = nameScope,
			_scope361 = nameScope,
			_scope362 = nameScope,
			_scope363 = nameScope,
			_scope364 = nameScope,
			_scope365 = nameScope,
			parentValues = new object[] { tablesTemplate, tablesView, tablesBorder, rootGrid, this },
			root = this,
		}.LoadDataTemplate;
		tablesView.ItemTemplate = tablesTemplate;
		tablesBorder.Content = tablesView;
		rootGrid.Children.Add(tablesBorder);

		// Checkout overlay
		var checkoutOverlay = new Grid
		{
			BackgroundColor = new Color(0f, 0f, 0f, 0.6f),
			Padding = new Thickness(24),
		};
		Grid.SetRowSpan(checkoutOverlay, 2);
		checkoutOverlay.SetBinding(VisualElement.IsVisibleProperty, nameof(TablesViewModel.IsCheckoutOpen));

		var checkoutCard = new Border
		{
			Padding = new Thickness(20),
			MaximumWidthRequest = 560,
			VerticalOptions = LayoutOptions.Center,
			HorizontalOptions = LayoutOptions.Center,
			StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
		};
		checkoutCard.SetValue(VisualElement.BackgroundColorProperty, GetStaticResource("CardBackground"));
		checkoutCard.SetValue(Border.StrokeProperty, GetStaticResource("BorderColor"));

		var checkoutGrid = new Grid
		{
			RowDefinitions =
			{
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Star),
				new RowDefinition(GridLength.Auto),
			},
			RowSpacing = 12,
		};

		var checkoutHeader = new VerticalStackLayout
		{
			Spacing = 4,
		};
		Grid.SetRow(checkoutHeader, 0);

		var checkoutTitleLabel = new Label
		{
			Text = "Cobrar mesa",
			FontFamily = "PoppinsBold",
			FontSize = 20,
		};
		checkoutTitleLabel.SetValue(Label.TextColorProperty, GetStaticResource("PrimaryText"));
		checkoutHeader.Children.Add(checkoutTitleLabel);

		var checkoutTableLabel = new Label
		{
			FontSize = 13,
		};
		checkoutTableLabel.SetBinding(Label.TextProperty, nameof(TablesViewModel.CheckoutTableLabel));
		checkoutTableLabel.SetValue(Label.TextColorProperty, GetStaticResource("SecondaryText"));
		checkoutHeader.Children.Add(checkoutTableLabel);

		var checkoutOrderLabel = new Label
		{
			FontSize = 12,
		};
		checkoutOrderLabel.SetBinding(Label.TextProperty, nameof(TablesViewModel.CheckoutOrderLabel));
		checkoutOrderLabel.SetValue(Label.TextColorProperty, GetStaticResource("SecondaryText"));
		checkoutHeader.Children.Add(checkoutOrderLabel);
		checkoutGrid.Children.Add(checkoutHeader);

		var checkoutScroll = new ScrollView();
		Grid.SetRow(checkoutScroll, 1);

		var checkoutBody = new VerticalStackLayout
		{
			Spacing = 12,
		};

		var checkoutLinesView = new CollectionView
		{
			HeightRequest = 180,
			SelectionMode = SelectionMode.None,
		};
		checkoutLinesView.SetBinding(ItemsView.ItemsSourceProperty, nameof(TablesViewModel.CheckoutLines));

		var checkoutLinesTemplate = new DataTemplate();
		checkoutLinesTemplate.LoadTemplate = new LineItemTemplate
		{
			_scope0 = nameScope,
			_scope1 = nameScope,
			_scope2 = nameScope,
			_scope3 = nameScope,
			_scope4 = nameScope,
			_scope5 = nameScope,
			_scope6 = nameScope,
			_scope7 = nameScope,
			_scope8 = nameScope,
			_scope9 = nameScope,
			_scope10 = nameScope,
			_scope11 = nameScope,
			_scope12 = nameScope,
			_scope13 = nameScope,
			_scope14 = nameScope,
			_scope15 = nameScope,
			_scope16 = nameScope,
			_scope17 = nameScope,
			_scope18 = nameScope,
			_scope19 = nameScope,
			_scope20 = nameScope,
			_scope21 = nameScope,
			_scope22 = nameScope,
			_scope23 = nameScope,
			_scope24 = nameScope,
			_scope25 = nameScope,
			_scope26 = nameScope,
			_scope27 = nameScope,
			_scope28 = nameScope,
			_scope29 = nameScope,
			_scope30 = nameScope,
			_scope31 = nameScope,
			_scope32 = nameScope,
			_scope33 = nameScope,
			_scope34 = nameScope,
			_scope35 = nameScope,
			_scope36 = nameScope,
			_scope37 = nameScope,
			_scope38 = nameScope,
			_scope39 = nameScope,
			_scope40 = nameScope,
			_scope41 = nameScope,
			_scope42 = nameScope,
			_scope43 = nameScope,
			_scope44 = nameScope,
			_scope45 = nameScope,
			_scope46 = nameScope,
			_scope47 = nameScope,
			_scope48 = nameScope,
			_scope49 = nameScope,
			_scope50 = nameScope,
			_scope51 = nameScope,
			_scope52 = nameScope,
			_scope53 = nameScope,
			_scope54 = nameScope,
			_scope55 = nameScope,
			_scope56 = nameScope,
			_scope57 = nameScope,
			_scope58 = nameScope,
			_scope59 = nameScope,
			_scope60 = nameScope,
			_scope61 = nameScope,
			_scope62 = nameScope,
			_scope63 = nameScope,
			_scope64 = nameScope,
			_scope65 = nameScope,
			_scope66 = nameScope,
			_scope67 = nameScope,
			_scope68 = nameScope,
			_scope69 = nameScope,
			_scope70 = nameScope,
			_scope71 = nameScope,
			_scope72 = nameScope,
			_scope73 = nameScope,
			_scope74 = nameScope,
			_scope75 = nameScope,
			_scope76 = nameScope,
			_scope77 = nameScope,
			_scope78 = nameScope,
			_scope79 = nameScope,
			_scope80 = nameScope,
			_scope81 = nameScope,
			_scope82 = nameScope,
			_scope83 = nameScope,
			_scope84 = nameScope,
			_scope85 = nameScope,
			_scope86 = nameScope,
			_scope87 = nameScope,
			_scope88 = nameScope,
			_scope89 = nameScope,
			_scope90 = nameScope,
			_scope91 = nameScope,
			_scope92 = nameScope,
			_scope93 = nameScope,
			_scope94 = nameScope,
			_scope95 = nameScope,
			_scope96 = nameScope,
			_scope97 = nameScope,
			_scope98 = nameScope,
			_scope99 = nameScope,
			_scope100 = nameScope,
			_scope101 = nameScope,
			_scope102 = nameScope,
			_scope103 = nameScope,
			_scope104 = nameScope,
			_scope105 = nameScope,
			_scope106 = nameScope,
			_scope107 = nameScope,
			_scope108 = nameScope,
			_scope109 = nameScope,
			_scope110 = nameScope,
			_scope111 = nameScope,
			_scope112 = nameScope,
			_scope113 = nameScope,
			_scope114 = nameScope,
			_scope115 = nameScope,
			_scope116 = nameScope,
			_scope117 = nameScope,
			_scope118 = nameScope,
			_scope119 = nameScope,
			_scope120 = nameScope,
			_scope121 = nameScope,
			_scope122 = nameScope,
			_scope123 = nameScope,
			_scope124 = nameScope,
			_scope125 = nameScope,
			_scope126 = nameScope,
			_scope127 = nameScope,
			_scope128 = nameScope,
			_scope129 = nameScope,
			_scope130 = nameScope,
			_scope131 = nameScope,
			_scope132 = nameScope,
			_scope133 = nameScope,
			_scope134 = nameScope,
			_scope135 = nameScope,
			_scope136 = nameScope,
			_scope137 = nameScope,
			_scope138 = nameScope,
			_scope139 = nameScope,
			_scope140 = nameScope,
			_scope141 = nameScope,
			_scope142 = nameScope,
			_scope143 = nameScope,
			_scope144 = nameScope,
			_scope145 = nameScope,
			_scope146 = nameScope,
			_scope147 = nameScope,
			_scope148 = nameScope,
			_scope149 = nameScope,
			_scope150 = nameScope,
			_scope151 = nameScope,
			_scope152 = nameScope,
			_scope153 = nameScope,
			_scope154 = nameScope,
			_scope155 = nameScope,
			_scope156 = nameScope,
			_scope157 = nameScope,
			_scope158 = nameScope,
			_scope159 = nameScope,
			_scope160 = nameScope,
			_scope161 = nameScope,
			_scope162 = nameScope,
			_scope163 = nameScope,
			_scope164 = nameScope,
			_scope165 = nameScope,
			_scope166 = nameScope,
			_scope167 = nameScope,
			_scope168 = nameScope,
			_scope169 = nameScope,
			_scope170 = nameScope,
			_scope171 = nameScope,
			_scope172 = nameScope,
			_scope173 = nameScope,
			_scope174 = nameScope,
			_scope175 = nameScope,
			_scope176 = nameScope,
			_scope177 = nameScope,
			_scope178 = nameScope,
			_scope179 = nameScope,
			_scope180 = nameScope,
			_scope181 = nameScope,
			_scope182 = nameScope,
			_scope183 = nameScope,
			_scope184 = nameScope,
			_scope185 = nameScope,
			_scope186 = nameScope,
			_scope187 = nameScope,
			_scope188 = nameScope,
			_scope189 = nameScope,
			_scope190 = nameScope,
			_scope191 = nameScope,
			_scope192 = nameScope,
			_scope193 = nameScope,
			_scope194 = nameScope,
			_scope195 = nameScope,
			_scope196 = nameScope,
			_scope197 = nameScope,
			_scope198 = nameScope,
			_scope199 = nameScope,
			_scope200 = nameScope,
			_scope201 = nameScope,
			_scope202 = nameScope,
			_scope203 = nameScope,
			_scope204 = nameScope,
			_scope205 = nameScope,
			_scope206 = nameScope,
			_scope207 = nameScope,
			_scope208 = nameScope,
			_scope209 = nameScope,
			_scope210 = nameScope,
			_scope211 = nameScope,
			_scope212 = nameScope,
			_scope213 = nameScope,
			_scope214 = nameScope,
			_scope215 = nameScope,
			_scope216 = nameScope,
			_scope217 = nameScope,
			_scope218 = nameScope,
			_scope219 = nameScope,
			_scope220 = nameScope,
			_scope221 = nameScope,
			_scope222 = nameScope,
			_scope223 = nameScope,
			_scope224 = nameScope,
			_scope225 = nameScope,
			_scope226 = nameScope,
			_scope227 = nameScope,
			_scope228 = nameScope,
			_scope229 = nameScope,
			_scope230 = nameScope,
			_scope231 = nameScope,
			_scope232 = nameScope,
			_scope233 = nameScope,
			_scope234 = nameScope,
			_scope235 = nameScope,
			_scope236 = nameScope,
			_scope237 = nameScope,
			_scope238 = nameScope,
			_scope239 = nameScope,
			_scope240 = nameScope,
			_scope241 = nameScope,
			_scope242 = nameScope,
			_scope243 = nameScope,
			_scope244 = nameScope,
			_scope245 = nameScope,
			_scope246 = nameScope,
			_scope247 = nameScope,
			_scope248 = nameScope,
			_scope249 = nameScope,
			_scope250 = nameScope,
			_scope251 = nameScope,
			_scope252 = nameScope,
			_scope253 = nameScope,
			_scope254 = nameScope,
			_scope255 = nameScope,
			_scope256 = nameScope,
			_scope257 = nameScope,
			_scope258 = nameScope,
			_scope259 = nameScope,
			_scope260 = nameScope,
			_scope261 = nameScope,
			_scope262 = nameScope,
			_scope263 = nameScope,
			_scope264 = nameScope,
			_scope265 = nameScope,
			_scope266 = nameScope,
			_scope267 = nameScope,
			_scope268 = nameScope,
			_scope269 = nameScope,
			_scope270 = nameScope,
			_scope271 = nameScope,
			_scope272 = nameScope,
			_scope273 = nameScope,
			_scope274 = nameScope,
			_scope275 = nameScope,
			_scope276 = nameScope,
			_scope277 = nameScope,
			_scope278 = nameScope,
			_scope279 = nameScope,
			_scope280 = nameScope,
			_scope281 = nameScope,
			_scope282 = nameScope,
			_scope283 = nameScope,
			_scope284 = nameScope,
			_scope285 = nameScope,
			_scope286 = nameScope,
			_scope287 = nameScope,
			_scope288 = nameScope,
			_scope289 = nameScope,
			_scope290 = nameScope,
			_scope291 = nameScope,
			_scope292 = nameScope,
			_scope293 = nameScope,
			_scope294 = nameScope,
			_scope295 = nameScope,
			_scope296 = nameScope,
			_scope297 = nameScope,
			_scope298 = nameScope,
			_scope299 = nameScope,
			_scope300 = nameScope,
			_scope301 = nameScope,
			_scope302 = nameScope,
			_scope303 = nameScope,
			_scope304 = nameScope,
			_scope305 = nameScope,
			_scope306 = nameScope,
			_scope307 = nameScope,
			_scope308 = nameScope,
			_scope309 = nameScope,
			_scope310 = nameScope,
			_scope311 = nameScope,
			_scope312 = nameScope,
			_scope313 = nameScope,
			_scope314 = nameScope,
			_scope315 = nameScope,
			_scope316 = nameScope,
			_scope317 = nameScope,
			_scope318 = nameScope,
			_scope319 = nameScope,
			_scope320 = nameScope,
			_scope321 = nameScope,
			_scope322 = nameScope,
			_scope323 = nameScope,
			_scope324 = nameScope,
			_scope325 = nameScope,
			_scope326 = nameScope,
			_scope327 = nameScope,
			_scope328 = nameScope,
			_scope329 = nameScope,
			_scope330 = nameScope,
			_scope331 = nameScope,
			_scope332 = nameScope,
			_scope333 = nameScope,
			_scope334 = nameScope,
			_scope335 = nameScope,
			_scope336 = nameScope,
			_scope337 = nameScope,
			_scope338 = nameScope,
			_scope339 = nameScope,
			_scope340 = nameScope,
			_scope341 = nameScope,
			_scope342 = nameScope,
			_scope343 = nameScope,
			_scope344 = nameScope,
			_scope345 = nameScope,
			_scope346 = nameScope,
			_scope347 = nameScope,
			_scope348 = nameScope,
			_scope349 = nameScope,
			_scope350 = nameScope,
			_scope351 = nameScope,
			_scope352 = nameScope,
			_scope353 = nameScope,
			_scope354 = nameScope,
			_scope355 = nameScope,
			_scope356 = nameScope,
			_scope357 = nameScope,
			_scope358 = nameScope,
			_scope359 = nameScope,
			_scope360 = nameScope,
			_scope361 = nameScope,
			_scope362 = nameScope,
			_scope363 = nameScope,
			_scope364 = nameScope,
			_scope365 = nameScope,
			parentValues = new object[] { checkoutLinesTemplate, checkoutLinesView, checkoutBody, checkoutScroll, checkoutGrid, checkoutCard, checkoutOverlay, rootGrid, this },
			root = this,
		}.LoadDataTemplate;
		checkoutLinesView.ItemTemplate = checkoutLinesTemplate;
		checkoutBody.Children.Add(checkoutLinesView);

		var checkoutTotalLabel = new Label
		{
			FontFamily = "PoppinsBold",
			FontSize = 22,
		};
		checkoutTotalLabel.SetBinding(Label.TextProperty, new Binding(
			nameof(TablesViewModel.CheckoutTotal),
			converter: (IValueConverter)GetStaticResource("PesoCurrency"),
			stringFormat: "Total: {0}"));
		checkoutTotalLabel.SetValue(Label.TextColorProperty, GetStaticResource("Primary"));
		checkoutBody.Children.Add(checkoutTotalLabel);

		var paymentGrid = new Grid
		{
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Star),
			},
			ColumnSpacing = 10,
		};

		var cashButton = new Button
		{
			Text = "EFECTIVO",
			FontFamily = "PoppinsBold",
			CornerRadius = 12,
			HeightRequest = 52,
		};
		Grid.SetColumn(cashButton, 0);
		cashButton.SetBinding(Button.CommandProperty, nameof(TablesViewModel.SelectCashPaymentCommand));
		cashButton.Triggers.Add(CreatePaymentTrigger("EFECTIVO", GetStaticResource("Primary"), Colors.White));
		cashButton.Triggers.Add(CreatePaymentTrigger("TARJETA", GetStaticResource("PageBackground"), GetStaticResource("PrimaryText")));
		paymentGrid.Children.Add(cashButton);

		var cardButton = new Button
		{
			Text = "TARJETA",
			FontFamily = "PoppinsBold",
			CornerRadius = 12,
			HeightRequest = 52,
		};
		Grid.SetColumn(cardButton, 1);
		cardButton.SetBinding(Button.CommandProperty, nameof(TablesViewModel.SelectCardPaymentCommand));
		cardButton.Triggers.Add(CreatePaymentTrigger("TARJETA", GetStaticResource("Primary"), Colors.White));
		cardButton.Triggers.Add(CreatePaymentTrigger("EFECTIVO", GetStaticResource("PageBackground"), GetStaticResource("PrimaryText")));
		paymentGrid.Children.Add(cardButton);
		checkoutBody.Children.Add(paymentGrid);

		// The selected method shows under each payment button.
		var selectedPaymentGrid = new Grid
		{
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Star),
			},
			ColumnSpacing = 10,
		};
		CashSelectedPaymentLabel = new Label { FontSize = 12 };
		CashSelectedPaymentRow = new HorizontalStackLayout { Children = { CashSelectedPaymentLabel } };
		selectedPaymentGrid.Children.Add(CashSelectedPaymentRow);
		CardSelectedPaymentLabel = new Label { FontSize = 12 };
		CardSelectedPaymentRow = new HorizontalStackLayout { Children = { CardSelectedPaymentLabel } };
		Grid.SetColumn(CardSelectedPaymentRow, 1);
		selectedPaymentGrid.Children.Add(CardSelectedPaymentRow);
		checkoutBody.Children.Add(selectedPaymentGrid);

		var cashPanel = new VerticalStackLayout
		{
			Spacing = 8,
		};
		cashPanel.SetBinding(VisualElement.IsVisibleProperty, nameof(TablesViewModel.IsCashPayment));

		var cashReceivedLabel = new Label
		{
			Text = "Efectivo recibido",
			FontSize = 13,
		};
		cashReceivedLabel.SetValue(Label.TextColorProperty, GetStaticResource("SecondaryText"));
		cashPanel.Children.Add(cashReceivedLabel);

		var cashReceivedEntry = new Entry
		{
			Keyboard = Keyboard.Numeric,
		};
		cashReceivedEntry.SetBinding(Entry.TextProperty, nameof(TablesViewModel.CashReceivedText));
		cashReceivedEntry.SetValue(Entry.TextColorProperty, GetStaticResource("PrimaryText"));
		cashReceivedEntry.SetValue(VisualElement.BackgroundColorProperty, GetStaticResource("PageBackground"));
		cashPanel.Children.Add(cashReceivedEntry);

		var cashChangeLabel = new Label
		{
			FontFamily = "PoppinsBold",
			FontSize = 14,
		};
		cashChangeLabel.SetBinding(Label.TextProperty, new Binding(
			nameof(TablesViewModel.CashChangeAmount),
			converter: (IValueConverter)GetStaticResource("PesoCurrency"),
			stringFormat: "Vuelto: {0}"));
		cashChangeLabel.SetValue(Label.TextColorProperty, GetStaticResource("PrimaryText"));
		cashPanel.Children.Add(cashChangeLabel);
		checkoutBody.Children.Add(cashPanel);

		var checkoutErrorLabel = new Label();
		checkoutErrorLabel.SetBinding(Label.TextProperty, nameof(TablesViewModel.CheckoutError));
		checkoutErrorLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(TablesViewModel.HasCheckoutError));
		checkoutErrorLabel.SetValue(Label.TextColorProperty, GetStaticResource("Danger"));
		checkoutBody.Children.Add(checkoutErrorLabel);

		checkoutScroll.Content = checkoutBody;
		checkoutGrid.Children.Add(checkoutScroll);

		var checkoutActionsGrid = new Grid
		{
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Star),
			},
			ColumnSpacing = 10,
		};
		Grid.SetRow(checkoutActionsGrid, 2);

		var cancelButton = new Button
		{
			Text = "Cancelar",
			FontFamily = "PoppinsBold",
			CornerRadius = 12,
			HeightRequest = 48,
		};
		cancelButton.SetBinding(Button.CommandProperty, nameof(TablesViewModel.CloseCheckoutCommand));
		cancelButton.SetValue(VisualElement.BackgroundColorProperty, GetStaticResource("PageBackground"));
		cancelButton.SetValue(Button.TextColorProperty, GetStaticResource("SecondaryText"));
		checkoutActionsGrid.Children.Add(cancelButton);

		var confirmButton = new Button
		{
			Text = "Confirmar pago",
			TextColor = Colors.White,
			FontFamily = "PoppinsBold",
			CornerRadius = 12,
			HeightRequest = 48,
		};
		Grid.SetColumn(confirmButton, 1);
		confirmButton.SetBinding(Button.CommandProperty, nameof(TablesViewModel.ConfirmPaymentCommand));
		confirmButton.SetBinding(VisualElement.IsEnabledProperty, new Binding(
			nameof(TablesViewModel.IsCheckoutBusy),
			converter: (IValueConverter)GetStaticResource("InvertBool")));
		confirmButton.SetValue(VisualElement.BackgroundColorProperty, GetStaticResource("Primary"));
		checkoutActionsGrid.Children.Add(confirmButton);
		checkoutGrid.Children.Add(checkoutActionsGrid);

		var checkoutBusyIndicator = new ActivityIndicator
		{
			VerticalOptions = LayoutOptions.Center,
			HorizontalOptions = LayoutOptions.Center,
		};
		Grid.SetRowSpan(checkoutBusyIndicator, 3);
		checkoutBusyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(TablesViewModel.IsCheckoutBusy));
		checkoutBusyIndicator.SetBinding(VisualElement.IsVisibleProperty, nameof(TablesViewModel.IsCheckoutBusy));
		checkoutBusyIndicator.SetValue(ActivityIndicator.ColorProperty, GetStaticResource("Primary"));
		checkoutGrid.Children.Add(checkoutBusyIndicator);

		checkoutCard.Content = checkoutGrid;
		checkoutOverlay.Children.Add(checkoutCard);
		rootGrid.Children.Add(checkoutOverlay);

		// Ticket preview overlay
		var ticketOverlay = new Grid
		{
			BackgroundColor = new Color(0f, 0f, 0f, 0.6f),
			Padding = new Thickness(24),
		};
		Grid.SetRowSpan(ticketOverlay, 2);
		ticketOverlay.SetBinding(VisualElement.IsVisibleProperty, nameof(TablesViewModel.IsTicketPreviewOpen));

		var ticketCard = new Border
		{
			Padding = new Thickness(20),
			MaximumWidthRequest = 420,
			VerticalOptions = LayoutOptions.Center,
			HorizontalOptions = LayoutOptions.Center,
			StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
		};
		ticketCard.SetValue(VisualElement.BackgroundColorProperty, GetStaticResource("CardBackground"));
		ticketCard.SetValue(Border.StrokeProperty, GetStaticResource("BorderColor"));

		var ticketGrid = new Grid
		{
			RowDefinitions =
			{
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Star),
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto),
			},
			RowSpacing = 12,
		};

		var ticketTitleLabel = new Label
		{
			Text = "Ticket 80 mm",
			FontFamily = "PoppinsBold",
			FontSize = 20,
		};
		Grid.SetRow(ticketTitleLabel, 0);
		ticketTitleLabel.SetValue(Label.TextColorProperty, GetStaticResource("PrimaryText"));
		ticketGrid.Children.Add(ticketTitleLabel);

		var ticketPaperBorder = new Border
		{
			BackgroundColor = Colors.White,
			Stroke = new SolidColorBrush(Color.FromRgb(209, 213, 219)),
			Padding = new Thickness(12),
			StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
		};
		Grid.SetRow(ticketPaperBorder, 1);

		var ticketScroll = new ScrollView
		{
			MaximumHeightRequest = 360,
		};

		var ticketTextLabel = new Label
		{
			FontFamily = "Consolas",
			FontSize = 11,
			TextColor = Colors.Black,
			LineBreakMode = LineBreakMode.WordWrap,
		};
		ticketTextLabel.SetBinding(Label.TextProperty, nameof(TablesViewModel.TicketPreviewText));
		ticketScroll.Content = ticketTextLabel;
		ticketPaperBorder.Content = ticketScroll;
		ticketGrid.Children.Add(ticketPaperBorder);

		var printStatusLabel = new Label
		{
			FontSize = 12,
			LineBreakMode = LineBreakMode.WordWrap,
		};
		Grid.SetRow(printStatusLabel, 2);
		printStatusLabel.SetBinding(Label.TextProperty, nameof(TablesViewModel.PrintStatusMessage));
		printStatusLabel.SetValue(Label.TextColorProperty, GetStaticResource("SecondaryText"));
		ticketGrid.Children.Add(printStatusLabel);

		var ticketActionsGrid = new Grid
		{
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Star),
			},
			ColumnSpacing = 10,
		};
		Grid.SetRow(ticketActionsGrid, 3);

		var retryPrintButton = new Button
		{
			Text = "Reintentar impresión",
			TextColor = Colors.White,
			FontFamily = "PoppinsBold",
			CornerRadius = 12,
			HeightRequest = 44,
		};
		retryPrintButton.SetBinding(VisualElement.IsVisibleProperty, nameof(TablesViewModel.PrintFailed));
		retryPrintButton.SetBinding(Button.CommandProperty, nameof(TablesViewModel.RetryPrintCommand));
		retryPrintButton.SetValue(VisualElement.BackgroundColorProperty, GetStaticResource("Secondary"));
		ticketActionsGrid.Children.Add(retryPrintButton);

		var closeTicketButton = new Button
		{
			Text = "Cerrar",
			TextColor = Colors.White,
			FontFamily = "PoppinsBold",
			CornerRadius = 12,
			HeightRequest = 44,
		};
		Grid.SetColumn(closeTicketButton, 1);
		closeTicketButton.SetBinding(Button.CommandProperty, nameof(TablesViewModel.CloseTicketPreviewCommand));
		closeTicketButton.SetValue(VisualElement.BackgroundColorProperty, GetStaticResource("Primary"));
		ticketActionsGrid.Children.Add(closeTicketButton);
		ticketGrid.Children.Add(ticketActionsGrid);

		ticketCard.Content = ticketGrid;
		ticketOverlay.Children.Add(ticketCard);
		rootGrid.Children.Add(ticketOverlay);

		StatusLabel = statusLabel;
		RefreshButton = refreshButton;
		TablesCollectionView = tablesView;
		CheckoutOverlay = checkoutOverlay;
		CheckoutTableLabel = checkoutTableLabel;
		CheckoutOrderLabel = checkoutOrderLabel;
		CheckoutItemsCollectionView = checkoutLinesView;
		CheckoutTotalLabel = checkoutTotalLabel;
		CashPaymentButton = cashButton;
		CardPaymentButton = cardButton;
		CashPaymentPanel = cashPanel;
		CashReceivedEntry = cashReceivedEntry;
		CashChangeLabel = cashChangeLabel;
		CheckoutErrorLabel = checkoutErrorLabel;
		CloseCheckoutButton = cancelButton;
		ConfirmPaymentButton = confirmButton;
		CheckoutBusyIndicator = checkoutBusyIndicator;
		TicketPreviewOverlay = ticketOverlay;
		TicketPreviewLabel = ticketTextLabel;
		PrintStatusLabel = printStatusLabel;
		RetryPrintButton = retryPrintButton;
		CloseTicketPreviewButton = closeTicketButton;
		Content = rootGrid;
	}

	/// <summary>
	/// Builds a trigger that recolors a payment button whenever the view model's
	/// SelectedPaymentMethod equals paymentMethod. Each payment button gets two of these, one for
	/// its own method and one for the other method. If SelectedPaymentMethod matches neither, for
	/// example while it is null, no trigger applies and the button keeps its default colors.
	/// </summary>
	private static DataTrigger CreatePaymentTrigger(string paymentMethod, object backgroundColor, object textColor)
	{
		// Example: with "EFECTIVO" selected, the cash button's EFECTIVO trigger gives it the
		// Primary background and white text. At the same time the card button's EFECTIVO trigger
		// gives it the PageBackground background and PrimaryText text.
		var trigger = new DataTrigger(typeof(Button))
		{
			Binding = new Binding(nameof(TablesViewModel.SelectedPaymentMethod)),
			Value = paymentMethod,
		};
		trigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = backgroundColor });
		trigger.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = textColor });
		return trigger;
	}

	/// <summary>
	/// Looks up the key in the page's own Resources first and falls back to the application's
	/// Resources. A page-level entry therefore overrides an application-level entry with the same
	/// key.
	/// </summary>
	private object GetStaticResource(string key)
	{
		if (Resources.TryGetValue(key, out var value))
			return value;
		if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
			return value;
		// A missing key makes page construction fail with KeyNotFoundException naming the key. The
		// item-template lookups below return null for a missing key instead of throwing.
		throw new KeyNotFoundException($"StaticResource not found for key {key}");
	}

	/// <summary>
	/// What InitializeComponent hands to both item templates: its name scope, the chain of parent
	/// values and the page.
	/// </summary>
#nullable disable
	private abstract class ItemTemplateValues
	{
		internal NameScope
			_scope0, _scope1, _scope2, _scope3, _scope4, _scope5, _scope6, _scope7, _scope8, _scope9, _scope10, _scope11,
			_scope12, _scope13, _scope14, _scope15, _scope16, _scope17, _scope18, _scope19, _scope20, _scope21, _scope22, _scope23,
			_scope24, _scope25, _scope26, _scope27, _scope28, _scope29, _scope30, _scope31, _scope32, _scope33, _scope34, _scope35,
			_scope36, _scope37, _scope38, _scope39, _scope40, _scope41, _scope42, _scope43, _scope44, _scope45, _scope46, _scope47,
			_scope48, _scope49, _scope50, _scope51, _scope52, _scope53, _scope54, _scope55, _scope56, _scope57, _scope58, _scope59,
			_scope60, _scope61, _scope62, _scope63, _scope64, _scope65, _scope66, _scope67, _scope68, _scope69, _scope70, _scope71,
			_scope72, _scope73, _scope74, _scope75, _scope76, _scope77, _scope78, _scope79, _scope80, _scope81, _scope82, _scope83,
			_scope84, _scope85, _scope86, _scope87, _scope88, _scope89, _scope90, _scope91, _scope92, _scope93, _scope94, _scope95,
			_scope96, _scope97, _scope98, _scope99, _scope100, _scope101, _scope102, _scope103, _scope104, _scope105, _scope106, _scope107,
			_scope108, _scope109, _scope110, _scope111, _scope112, _scope113, _scope114, _scope115, _scope116, _scope117, _scope118, _scope119,
			_scope120, _scope121, _scope122, _scope123, _scope124, _scope125, _scope126, _scope127, _scope128, _scope129, _scope130, _scope131,
			_scope132, _scope133, _scope134, _scope135, _scope136, _scope137, _scope138, _scope139, _scope140, _scope141, _scope142, _scope143,
			_scope144, _scope145, _scope146, _scope147, _scope148, _scope149, _scope150, _scope151, _scope152, _scope153, _scope154, _scope155,
			_scope156, _scope157, _scope158, _scope159, _scope160, _scope161, _scope162, _scope163, _scope164, _scope165, _scope166, _scope167,
			_scope168, _scope169, _scope170, _scope171, _scope172, _scope173, _scope174, _scope175, _scope176, _scope177, _scope178, _scope179,
			_scope180, _scope181, _scope182, _scope183, _scope184, _scope185, _scope186, _scope187, _scope188, _scope189, _scope190, _scope191,
			_scope192, _scope193, _scope194, _scope195, _scope196, _scope197, _scope198, _scope199, _scope200, _scope201, _scope202, _scope203,
			_scope204, _scope205, _scope206, _scope207, _scope208, _scope209, _scope210, _scope211, _scope212, _scope213, _scope214, _scope215,
			_scope216, _scope217, _scope218, _scope219, _scope220, _scope221, _scope222, _scope223, _scope224, _scope225, _scope226, _scope227,
			_scope228, _scope229, _scope230, _scope231, _scope232, _scope233, _scope234, _scope235, _scope236, _scope237, _scope238, _scope239,
			_scope240, _scope241, _scope242, _scope243, _scope244, _scope245, _scope246, _scope247, _scope248, _scope249, _scope250, _scope251,
			_scope252, _scope253, _scope254, _scope255, _scope256, _scope257, _scope258, _scope259, _scope260, _scope261, _scope262, _scope263,
			_scope264, _scope265, _scope266, _scope267, _scope268, _scope269, _scope270, _scope271, _scope272, _scope273, _scope274, _scope275,
			_scope276, _scope277, _scope278, _scope279, _scope280, _scope281, _scope282, _scope283, _scope284, _scope285, _scope286, _scope287,
			_scope288, _scope289, _scope290, _scope291, _scope292, _scope293, _scope294, _scope295, _scope296, _scope297, _scope298, _scope299,
			_scope300, _scope301, _scope302, _scope303, _scope304, _scope305, _scope306, _scope307, _scope308, _scope309, _scope310, _scope311,
			_scope312, _scope313, _scope314, _scope315, _scope316, _scope317, _scope318, _scope319, _scope320, _scope321, _scope322, _scope323,
			_scope324, _scope325, _scope326, _scope327, _scope328, _scope329, _scope330, _scope331, _scope332, _scope333, _scope334, _scope335,
			_scope336, _scope337, _scope338, _scope339, _scope340, _scope341, _scope342, _scope343, _scope344, _scope345, _scope346, _scope347,
			_scope348, _scope349, _scope350, _scope351, _scope352, _scope353, _scope354, _scope355, _scope356, _scope357, _scope358, _scope359,
			_scope360, _scope361, _scope362, _scope363, _scope364, _scope365;
		/// <summary>
		/// The chain of values from the template up to the page, innermost first. For the table
		/// cards it is the template, tablesView, tablesBorder, rootGrid and the page.
		/// </summary>
		internal object[] parentValues;
		/// <summary>
		/// The page itself. The card buttons bind through its BindingContext, and
		/// TableCardTemplate.GetResource searches its Resources before the application's.
		/// </summary>
		internal TablesPage root;
	}
#nullable restore

	private sealed partial class TableCardTemplate : ItemTemplateValues
	{
	}

	private sealed partial class LineItemTemplate : ItemTemplateValues
	{
	}
}

public partial class TablesPage : ContentPage
{
    /// <summary>
    /// Takes the view model from the caller and makes it the BindingContext before
    /// InitializeComponent runs. The string-path bindings created during InitializeComponent
    /// therefore resolve against the view model from the start.
    /// </summary>
    public TablesPage(TablesViewModel viewModel)
    {
        this.BindingContext = viewModel;
        // Must stay between setting BindingContext and the bindings below, because every field
        // used below is null until InitializeComponent assigns it.
        InitializeComponent();
        this.Title = LanguageHelper.Get("TablesTitle");
        // Each SetBinding here targets a property that InitializeComponent already bound. The
        // later lambda binding replaces the earlier string-path binding on that property.
        StatusLabel.SetBinding(Label.TextProperty, static (TablesViewModel vm) => vm.StatusMessage);
        RefreshButton.SetBinding(Button.CommandProperty, static (TablesViewModel vm) => (ICommand)vm.RefreshCommand);
        TablesCollectionView.SetBinding(ItemsView.ItemsSourceProperty, static (TablesViewModel vm) => vm.Tables);
        CheckoutOverlay.SetBinding(VisualElement.IsVisibleProperty, static (TablesViewModel vm) => vm.IsCheckoutOpen);
        CheckoutTableLabel.SetBinding(Label.TextProperty, static (TablesViewModel vm) => vm.CheckoutTableLabel);
        CheckoutOrderLabel.SetBinding(Label.TextProperty, static (TablesViewModel vm) => vm.CheckoutOrderLabel);
        CheckoutItemsCollectionView.SetBinding(ItemsView.ItemsSourceProperty, static (TablesViewModel vm) => vm.CheckoutLines);
        // The PesoCurrency converter turns CheckoutTotal into text, and the string format then
        // prefixes it, giving "Total: " followed by the converted amount.
        CheckoutTotalLabel.SetBinding(Label.TextProperty, static (TablesViewModel vm) => vm.CheckoutTotal, converter: (IValueConverter)GetStaticResource("PesoCurrency"), stringFormat: "Total: {0}");
        CashPaymentButton.SetBinding(Button.CommandProperty, static (TablesViewModel vm) => (ICommand)vm.SelectCashPaymentCommand);
        CashSelectedPaymentRow.SetBinding(RadioButtonGroup.SelectedValueProperty, static (TablesViewModel vm) => vm.SelectedPaymentMethod, BindingMode.TwoWay);
        // Both labels show the raw SelectedPaymentMethod value, so the cash column and the card
        // column display the same text.
        CashSelectedPaymentLabel.SetBinding(Label.TextProperty, static (TablesViewModel vm) => vm.SelectedPaymentMethod);
        CardPaymentButton.SetBinding(Button.CommandProperty, static (TablesViewModel vm) => (ICommand)vm.SelectCardPaymentCommand);
        CardSelectedPaymentRow.SetBinding(RadioButtonGroup.SelectedValueProperty, static (TablesViewModel vm) => vm.SelectedPaymentMethod, BindingMode.TwoWay);
        CardSelectedPaymentLabel.SetBinding(Label.TextProperty, static (TablesViewModel vm) => vm.SelectedPaymentMethod);
        CashPaymentPanel.SetBinding(VisualElement.IsVisibleProperty, static (TablesViewModel vm) => vm.IsCashPayment);
        // TwoWay so that what the cashier types in the entry is written back to CashReceivedText
        // on the view model.
        CashReceivedEntry.SetBinding(Entry.TextProperty, static (TablesViewModel vm) => vm.CashReceivedText, BindingMode.TwoWay);
        CashChangeLabel.SetBinding(Label.TextProperty, static (TablesViewModel vm) => vm.CashChangeAmount, converter: (IValueConverter)GetStaticResource("PesoCurrency"), stringFormat: "Vuelto: {0}");
        CheckoutErrorLabel.SetBinding(Label.TextProperty, static (TablesViewModel vm) => vm.CheckoutError);
        CheckoutErrorLabel.SetBinding(VisualElement.IsVisibleProperty, static (TablesViewModel vm) => vm.HasCheckoutError);
        CloseCheckoutButton.SetBinding(Button.CommandProperty, static (TablesViewModel vm) => (ICommand)vm.CloseCheckoutCommand);
        ConfirmPaymentButton.SetBinding(Button.CommandProperty, static (TablesViewModel vm) => (ICommand)vm.ConfirmPaymentCommand);
        // The button is enabled only while IsCheckoutBusy is false, so it cannot be tapped again
        // while a payment is being confirmed.
        ConfirmPaymentButton.SetBinding(VisualElement.IsEnabledProperty, static (TablesViewModel vm) => vm.IsCheckoutBusy, converter: new InvertedBoolConverter());
        CheckoutBusyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, static (TablesViewModel vm) => vm.IsCheckoutBusy);
        CheckoutBusyIndicator.SetBinding(VisualElement.IsVisibleProperty, static (TablesViewModel vm) => vm.IsCheckoutBusy);
        TicketPreviewOverlay.SetBinding(VisualElement.IsVisibleProperty, static (TablesViewModel vm) => vm.IsTicketPreviewOpen);
        TicketPreviewLabel.SetBinding(Label.TextProperty, static (TablesViewModel vm) => vm.TicketPreviewText);
        PrintStatusLabel.SetBinding(Label.TextProperty, static (TablesViewModel vm) => vm.PrintStatusMessage);
        RetryPrintButton.SetBinding(VisualElement.IsVisibleProperty, static (TablesViewModel vm) => vm.PrintFailed);
        RetryPrintButton.SetBinding(Button.CommandProperty, static (TablesViewModel vm) => (ICommand)vm.RetryPrintCommand);
        CloseTicketPreviewButton.SetBinding(Button.CommandProperty, static (TablesViewModel vm) => (ICommand)vm.CloseTicketPreviewCommand);
    }

    /// <summary>
    /// BindingContext is cast back to TablesViewModel, so replacing it with any other type would
    /// throw here when the page appears.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, so the tables show their current state on each visit.
        await ((TablesViewModel)BindingContext).InitializeAsync();
    }

    /// <summary>
    /// Opens or closes the flyout only when the current Shell is an AppShell. In every other case
    /// the tap does nothing.
    /// </summary>
    private void OnToggleMenuClicked(object? sender, EventArgs e)
    {
        if (Shell.Current is AppShell shell)
        {
            shell.ToggleFlyout();
        }
    }
}

public partial class TablesPage : ContentPage
{
    private sealed partial class TableCardTemplate
    {
        /// <summary>
        /// Runs each time the tables view needs a new card and builds a fresh Border for it. The
        /// card's BindingContext is a table item, so plain paths such as "IsOccupied", "Number" and
        /// "Name" read the table, not the view model.
        /// </summary>
        internal object LoadDataTemplate()
        {
            var card = new Border
            {
                Padding = new Thickness(14),
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16) }
            };
            card.SetValue(VisualElement.BackgroundColorProperty, GetResource("CardBackground"));
            card.SetValue(Border.StrokeProperty, GetResource("BorderColor"));
            // The two IsOccupied triggers choose between the occupied colors and the free colors.
            // The resource colors set just above apply only when neither trigger matches.
            card.Triggers.Add(new DataTrigger(typeof(Border))
            {
                Binding = new Binding("IsOccupied"),
                Value = "True",
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#FFF5F5") },
                    new Setter { Property = Border.StrokeProperty, Value = new SolidColorBrush(Color.FromArgb("#FCA5A5")) }
                }
            });
            card.Triggers.Add(new DataTrigger(typeof(Border))
            {
                Binding = new Binding("IsOccupied"),
                Value = "False",
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#F0FAF9") },
                    new Setter { Property = Border.StrokeProperty, Value = GetResource("Primary") }
                }
            });

            var content = new VerticalStackLayout { Spacing = 8 };

            var numberLabel = new Label
            {
                FontFamily = "PoppinsBold",
                FontSize = 28,
                HorizontalOptions = LayoutOptions.Center
            };
            // Pads the table number to at least two digits, so 7 shows as "07" and 12 shows as
            // "12".
            numberLabel.SetBinding(Label.TextProperty, new Binding("Number", stringFormat: "{0:00}"));
            numberLabel.SetValue(Label.TextColorProperty, GetResource("PrimaryText"));
            content.Children.Add(numberLabel);

            var nameLabel = new Label
            {
                FontFamily = "PoppinsBold",
                FontSize = 14,
                HorizontalOptions = LayoutOptions.Center
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            nameLabel.SetValue(Label.TextColorProperty, GetResource("PrimaryText"));
            content.Children.Add(nameLabel);

            var statusBadge = new Border
            {
                Padding = new Thickness(8, 4),
                HorizontalOptions = LayoutOptions.Center,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(20) }
            };
            // Tints the badge behind the status text with the same occupied-or-free choice the
            // card uses.
            statusBadge.Triggers.Add(new DataTrigger(typeof(Border))
            {
                Binding = new Binding("IsOccupied"),
                Value = "True",
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#FEE2E2") }
                }
            });
            statusBadge.Triggers.Add(new DataTrigger(typeof(Border))
            {
                Binding = new Binding("IsOccupied"),
                Value = "False",
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#D1FAE5") }
                }
            });

            var statusLabel = new Label
            {
                FontFamily = "PoppinsBold",
                FontSize = 12,
                HorizontalOptions = LayoutOptions.Center
            };
            // Text comes from the item's StatusLabel, while the triggers below color it according
            // to IsOccupied.
            statusLabel.SetBinding(Label.TextProperty, new Binding("StatusLabel"));
            statusLabel.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding("IsOccupied"),
                Value = "True",
                Setters =
                {
                    new Setter { Property = Label.TextColorProperty, Value = Color.FromArgb("#B91C1C") }
                }
            });
            statusLabel.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding("IsOccupied"),
                Value = "False",
                Setters =
                {
                    new Setter { Property = Label.TextColorProperty, Value = Color.FromArgb("#047857") }
                }
            });
            statusBadge.Content = statusLabel;
            content.Children.Add(statusBadge);

            var summaryLabel = new Label
            {
                FontSize = 11,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap
            };
            summaryLabel.SetBinding(Label.TextProperty, new Binding("SummaryLabel"));
            summaryLabel.SetValue(Label.TextColorProperty, GetResource("SecondaryText"));
            content.Children.Add(summaryLabel);

            var occupiedActions = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)),
                ColumnSpacing = 8
            };
            // Visible only for occupied tables. The open-table button further down binds to the
            // inverse, so a card shows either this pair of buttons or that single button.
            occupiedActions.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsOccupied"));

            var viewOrderButton = new Button
            {
                Text = "Ver pedido",
                FontSize = 11,
                FontFamily = "PoppinsBold",
                TextColor = Colors.White,
                CornerRadius = 10,
                HeightRequest = 36,
                Padding = new Thickness(6, 0)
            };
            Grid.SetColumn(viewOrderButton, 0);
            viewOrderButton.SetValue(VisualElement.BackgroundColorProperty, GetResource("Secondary"));
            // The source is the page, because the card's own BindingContext is the table item. The
            // command is taken from the page's BindingContext, which is the view model.
            viewOrderButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.ViewOrderCommand", source: root));
            // The "." path passes the whole table item as the command parameter, so the view model
            // knows which table was tapped.
            viewOrderButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            occupiedActions.Children.Add(viewOrderButton);

            var checkoutButton = new Button
            {
                Text = "Cobrar",
                FontSize = 11,
                FontFamily = "PoppinsBold",
                TextColor = Colors.White,
                CornerRadius = 10,
                HeightRequest = 36,
                Padding = new Thickness(6, 0)
            };
            Grid.SetColumn(checkoutButton, 1);
            checkoutButton.SetValue(VisualElement.BackgroundColorProperty, GetResource("Primary"));
            checkoutButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.StartCheckoutCommand", source: root));
            checkoutButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            occupiedActions.Children.Add(checkoutButton);

            content.Children.Add(occupiedActions);

            var openTableButton = new Button
            {
                Text = "Abrir mesa",
                FontSize = 11,
                FontFamily = "PoppinsBold",
                TextColor = Colors.White,
                CornerRadius = 10,
                HeightRequest = 36
            };
            // InvertBool flips IsOccupied, so this button appears only on free tables.
            openTableButton.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("IsOccupied", converter: (IValueConverter)GetResource("InvertBool")));
            openTableButton.SetValue(VisualElement.BackgroundColorProperty, GetResource("Primary"));
            openTableButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.OpenTableCommand", source: root));
            openTableButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            content.Children.Add(openTableButton);

            card.Content = content;
            return card;
        }

        /// <summary>
        /// Searches root's Resources first and then the application's, returning null rather than
        /// throwing. A missing key therefore sets that property to null instead of stopping the
        /// card from being built.
        /// </summary>
        private object GetResource(string key)
        {
            if (root.Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }
    }
}

public partial class TablesPage : ContentPage
{
	private sealed partial class LineItemTemplate
	{
		/// <summary>
		/// Builds one checkout row per line item, with the name in a column that takes the
		/// remaining width and the line total in a column sized to its text.
		/// </summary>
		internal object LoadDataTemplate()
		{
			var grid = new Grid
			{
				ColumnDefinitions =
				{
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Auto)
				},
				Padding = new Thickness(0, 4)
			};

			var nameLabel = new Label { FontSize = 13 };
			Grid.SetColumn(nameLabel, 0);
			nameLabel.SetBinding(Label.TextProperty, new Binding(nameof(CheckoutLineItem.Name)));
			nameLabel.SetValue(Label.TextColorProperty, FindResource("PrimaryText"));
			grid.Children.Add(nameLabel);

			var totalLabel = new Label { FontFamily = "PoppinsBold", FontSize = 13 };
			Grid.SetColumn(totalLabel, 1);
			// The as-cast yields null if PesoCurrency is missing or is not a converter, and the
			// binding then shows LineTotal without conversion.
			totalLabel.SetBinding(Label.TextProperty, new Binding(nameof(CheckoutLineItem.LineTotal), converter: FindResource("PesoCurrency") as IValueConverter));
			totalLabel.SetValue(Label.TextColorProperty, FindResource("Primary"));
			grid.Children.Add(totalLabel);

			return grid;
		}

		/// <summary>
		/// Searches only the application's Resources, not the page's, because this static method
		/// has no access to root. Returns null when the key is absent or there is no current
		/// application.
		/// </summary>
		private static object FindResource(string key)
		{
			if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value))
			{
				return value;
			}

			return null;
		}
	}
}
