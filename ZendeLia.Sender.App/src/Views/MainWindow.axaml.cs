/*
 * Builds the sender's main window entirely in code: a header, a central area that switches between
 * the sign-in, send, chat and settings panels, and a footer caption. Almost every changing value,
 * command and visibility flag is a string-path binding resolved against the DataContext the
 * controls inherit, so the window keeps no state of its own beyond its title and icon. The
 * constructor builds the control tree first, then replaces the title and keeps the window icon in
 * step with the theme. Styles registered once on the window give the class names used by the
 * factory methods their look, such as surface, primary and quiet. Choosing files, drag and drop,
 * and exit are routed to handlers on this class.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using ZendeLia.Sender.App.Services;
using ZendeLia.Sender.App.ViewModels;
using ZendeLia.Sender.Core;
using System.ComponentModel;

namespace ZendeLia.Sender.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Prefix for the avares scheme, which resolves resources embedded in the application assembly.
    /// InitializeComponent and CreateHeader append file names to it, so a renamed or unpackaged
    /// asset makes AssetLoader.Open throw while the window is being built.
    /// </summary>
    private const string AssetRoot = "avares://ZendeLia.Sender.App/Assets/";

    /// <summary>
    /// The order matters. InitializeComponent builds the tree and sets a default title and icon,
    /// and the two steps after it overwrite both. The title and icon a user sees therefore come
    /// from AppProfile and SenderBranding, not from the literals in InitializeComponent.
    /// </summary>
    public MainWindow()
    {
        // Must run first, because it creates Content and the window Styles that every later
        // binding and class lookup depends on.
        InitializeComponent();
        // Replaces the fixed title string assigned inside InitializeComponent.
        Title = AppProfile.DisplayName;

        // When no Application instance exists, nothing is subscribed, so the icon is set once
        // below and never follows a theme change.
        if (Application.Current is not null)
        {
            // The handler listens to the application-level theme event but reads the window's own
            // ActualThemeVariant inside ApplyCurrentIcon, so the chosen icon follows whatever
            // variant the window resolves to at that moment.
            Application.Current.ActualThemeVariantChanged += (_, _) => ApplyCurrentIcon();
        }

        // The theme event fires only on later changes, so this call is needed to replace the icon
        // from InitializeComponent right away.
        ApplyCurrentIcon();
    }

    /// <summary>
    /// The macOS miniaturise button needs the native window, which exists once the window is open.
    /// </summary>
    protected override void OnOpened(EventArgs e)
    {
        // The base call raises the Opened event before the native setup runs, so Opened
        // subscribers see the window before the button changes.
        base.OnOpened(e);
        MacMiniaturizeButton.Install(this);
    }

    /// <summary>
    /// Chooses the light or dark icon variant, loads it from the packaged assets and assigns a
    /// fresh WindowIcon. It runs from the constructor and again on each application theme change,
    /// and each run replaces the previous Icon.
    /// </summary>
    private void ApplyCurrentIcon()
    {
        // Only the Dark variant selects the dark icon. Light, Default or any custom variant all
        // pass false. For example, a window that resolves to Light calls GetUri(false).
        var useDarkIcon = ActualThemeVariant == ThemeVariant.Dark;
        // The URI comes from SenderBranding instead of AssetRoot, so the themed icon files may
        // differ from the ones named in InitializeComponent.
        var iconUri = SenderBranding.Icon.GetUri(useDarkIcon);
        // AssetLoader.Open throws if the URI does not resolve to an embedded asset, so the
        // branding URIs must point at packaged resources.
        // WindowIcon reads the stream at once, so it is closed here.
        using var iconStream = AssetLoader.Open(iconUri);
        // Assigning Icon replaces the icon that was set earlier, including the one from
        // InitializeComponent.
        Icon = new WindowIcon(iconStream);
    }

    /// <summary>
    /// Sets a default size of 940 by 760 that cannot shrink below 760 by 560, registers the styles
    /// and builds a three-row root grid: header, an expanding star row and a centred footer caption
    /// bound to ExternalSendHelpText. The middle row stacks the login panel and a workspace grid in
    /// one cell. The workspace grid, shown by ShowWorkspace, overlays the send, chat and settings
    /// panels in a single cell as well. Because every panel shares one cell, which one appears
    /// depends entirely on the bound flags. If two flags are true at once, the panels draw on top
    /// of each other.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "JALDEVIO Sender";
        Width = 940;
        Height = 760;
        MinWidth = 760;
        MinHeight = 560;
        Icon = new WindowIcon(AssetLoader.Open(new Uri(AssetRoot + "jaldevio.ico")));
        Background = Brush.Parse("#F3F5F8");

        AddStyles();

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(16),
            RowSpacing = 10,
            Children =
            {
                CreateHeader(),
                new Grid
                {
                    [Grid.RowProperty] = 1,
                    Children =
                    {
                        CreateLoginPanel(),
                        new Grid
                        {
                            [!Visual.IsVisibleProperty] = new Binding("ShowWorkspace"),
                            Children =
                            {
                                CreateSendFlowPanel(),
                                CreateChatPanel(),
                                CreateSettingsPanel()
                            }
                        }
                    }
                },
                new TextBlock
                {
                    [Grid.RowProperty] = 2,
                    Classes = { "caption" },
                    [!TextBlock.TextProperty] = new Binding("ExternalSendHelpText"),
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    MaxWidth = 800,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            }
        };
    }

    /// <summary>
    /// Registers the named classes that the factory methods place on controls. Each selector pairs
    /// a control type with a class, so a class name only has an effect on that type. For example,
    /// putting "primary" on a Border changes nothing. Styles added later in this list are evaluated
    /// after earlier ones for the same control.
    /// </summary>
    private void AddStyles()
    {
        // Used by the product name in the header.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("brand"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 18d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.ForegroundProperty, Brush.Parse("#16202B"))
            }
        });
        // Largest heading. The login, send, chat and settings panels each use it once for their
        // page heading.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("page-title"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 26d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.ExtraBold),
                new Setter(TextBlock.ForegroundProperty, Brush.Parse("#16202B"))
            }
        });
        // Heading for each numbered step in the send flow.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("section-title"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 17d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.ForegroundProperty, Brush.Parse("#16202B"))
            }
        });
        // Secondary explanatory text under headings, slightly larger than caption.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("muted"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Brush.Parse("#687587")),
                new Setter(TextBlock.FontSizeProperty, 13d)
            }
        });
        // Smallest text, used for the footer, the version, the status line, counts and summaries.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("caption"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Brush.Parse("#7B8797")),
                new Setter(TextBlock.FontSizeProperty, 12d)
            }
        });
        // Card look shared by the header, the login panel, the send flow card, the chat panel and
        // the settings card.
        Styles.Add(new Style(x => x.OfType<Border>().Class("surface"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.White),
                new Setter(Border.BorderBrushProperty, Brush.Parse("#E1E6EC")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12))
            }
        });
        // Width and height of 30 with a corner radius of 15, exactly half, make a circle.
        // VerticalAlignment Top keeps the number level with the step title when the step's content
        // grows taller.
        Styles.Add(new Style(x => x.OfType<Border>().Class("step-number"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 30d),
                new Setter(Layoutable.HeightProperty, 30d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(15)),
                new Setter(Border.BackgroundProperty, Brush.Parse("#EAF0FF")),
                new Setter(Border.BorderBrushProperty, Brush.Parse("#9AB4F6")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top)
            }
        });
        // Filled button for the main action of each panel: Sign in, Send files, chat Send and
        // Download update. MinHeight 44 matches the explicit Height on the send button.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#123083")),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Layoutable.MinHeightProperty, 44d),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(18, 0))
            }
        });
        // A selector class that starts with a colon is matched as a pseudo-class, so this applies
        // while the pointer is over a primary button and darkens its background.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#0E2566"))
            }
        });
        // Fades any disabled primary button. For example, the send button becomes 45 percent
        // opaque while CanSendQueued is false.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary").Class(":disabled"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.45)
            }
        });
        // Outlined button for supporting actions such as Choose files, Refresh and Check for
        // updates.
        Styles.Add(new Style(x => x.OfType<Button>().Class("secondary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.White),
                new Setter(TemplatedControl.ForegroundProperty, Brush.Parse("#263342")),
                new Setter(TemplatedControl.BorderBrushProperty, Brush.Parse("#C9D2DC")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Layoutable.MinHeightProperty, 40d),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 0))
            }
        });
        // Hover state for secondary buttons. Only the background changes, so the border and text
        // keep their colours.
        Styles.Add(new Style(x => x.OfType<Button>().Class("secondary").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#F7F9FB"))
            }
        });
        // The background is white with zero alpha, so it is fully transparent. Unlike a null
        // brush, it still receives pointer input, so the whole padded area stays clickable and
        // hover can fire.
        Styles.Add(new Style(x => x.OfType<Button>().Class("quiet"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#00FFFFFF")),
                new Setter(TemplatedControl.ForegroundProperty, Brush.Parse("#536174")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(Layoutable.MinHeightProperty, 34d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        // On hover the quiet button gains a visible fill and darker text, since at rest it has no
        // background.
        Styles.Add(new Style(x => x.OfType<Button>().Class("quiet").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#EEF2F6")),
                new Setter(TemplatedControl.ForegroundProperty, Brush.Parse("#16202B"))
            }
        });
        // Round button for glyph-only actions. The corner radius of 19 is half the 38 size. The
        // content area is 38 minus two 1-pixel borders minus two 9-pixel paddings, which is 18,
        // the exact size of every PathIcon placed in these buttons.
        Styles.Add(new Style(x => x.OfType<Button>().Class("icon"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 38d),
                new Setter(Layoutable.HeightProperty, 38d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(9)),
                new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#00FFFFFF")),
                new Setter(TemplatedControl.ForegroundProperty, Brush.Parse("#4E5D70")),
                new Setter(TemplatedControl.BorderBrushProperty, Brush.Parse("#D8DEE6")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(19)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        // Hover state for icon buttons. It changes the background, the outline and the glyph
        // colour together.
        Styles.Add(new Style(x => x.OfType<Button>().Class("icon").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#F4F6F9")),
                new Setter(TemplatedControl.BorderBrushProperty, Brush.Parse("#BAC5D1")),
                new Setter(TemplatedControl.ForegroundProperty, Brush.Parse("#16202B"))
            }
        });
        // Applies only to the receiver picker in step 1 of the send flow.
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class("recipient"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 42d),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.White),
                new Setter(TemplatedControl.BorderBrushProperty, Brush.Parse("#BFCAD5")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 0))
            }
        });
        // There is no class in this selector, so it applies to every TextBox in the window: the
        // username, password and chat message fields.
        Styles.Add(new Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Layoutable.MinHeightProperty, 42d)
            }
        });
    }

    /// <summary>
    /// An instance method, because it attaches the ExitApp_Click handler. The header has two rows:
    /// the brand with actions, then a status line. Chat, settings, account and sign-out controls
    /// show only with ShowWorkspace, while the Exit button has no visibility binding and is present
    /// on the login screen as well.
    /// </summary>
    private Control CreateHeader()
    {
        // Built as a local so its Click handler can be attached before it joins the action row.
        var exitButton = new Button
        {
            Classes = { "quiet" },
            Content = "Exit"
        };
        // Exit is wired through a code-behind handler, while the other header buttons bind
        // commands on the DataContext.
        exitButton.Click += ExitApp_Click;

        // Row 0 of the root grid. The setting is explicit even though 0 is the default, so this
        // row placement stays visible next to the other rows.
        return new Border
        {
            [Grid.RowProperty] = 0,
            Classes = { "surface" },
            Padding = new Thickness(14, 10),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                RowSpacing = 6,
                Children =
                {
                    new Grid
                    {
                        // The logo and the action row size to their content, and the star column
                        // gives the brand text whatever width is left between them.
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                        ColumnSpacing = 12,
                        Children =
                        {
                            new Image
                            {
                                // The logo bitmap is loaded once when the header is built and is
                                // not touched by ApplyCurrentIcon, so it does not change with the
                                // theme.
                                Source = new Bitmap(AssetLoader.Open(new Uri(AssetRoot + "jaldevio.png"))),
                                Width = 40,
                                Height = 40
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                VerticalAlignment = VerticalAlignment.Center,
                                Spacing = 1,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The product name is fixed text. The version caption
                                        // below it is bound.
                                        Classes = { "brand" },
                                        Text = "JALDEVIO Sender"
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "caption" },
                                        [!TextBlock.TextProperty] = new Binding("VersionText")
                                    }
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 2,
                                Orientation = Orientation.Horizontal,
                                Spacing = 5,
                                VerticalAlignment = VerticalAlignment.Center,
                                HorizontalAlignment = HorizontalAlignment.Right,
                                Children =
                                {
                                    new Button
                                    {
                                        // Both header icon buttons bind commands and share the
                                        // ShowWorkspace visibility, so they disappear together
                                        // with the workspace. Each sets an automation name,
                                        // because its visible content is only a glyph.
                                        Classes = { "icon" },
                                        [!Button.CommandProperty] = new Binding("OpenChatCommand"),
                                        [!Visual.IsVisibleProperty] = new Binding("ShowWorkspace"),
                                        [ToolTip.TipProperty] = "Chat",
                                        [AutomationProperties.NameProperty] = "Open chat",
                                        Content = new PathIcon
                                        {
                                            Width = 18,
                                            Height = 18,
                                            Data = Geometry.Parse("M20,2 H4 C2.9,2 2,2.9 2,4 V22 L6,18 H20 C21.1,18 22,17.1 22,16 V4 C22,2.9 21.1,2 20,2 Z M20,16 H5.17 L4,17.17 V4 H20 V16 Z")
                                        }
                                    },
                                    new Button
                                    {
                                        Classes = { "icon" },
                                        [!Button.CommandProperty] = new Binding("OpenSettingsCommand"),
                                        [!Visual.IsVisibleProperty] = new Binding("ShowWorkspace"),
                                        [ToolTip.TipProperty] = "Settings",
                                        [AutomationProperties.NameProperty] = "Open settings",
                                        Content = new PathIcon
                                        {
                                            Width = 18,
                                            Height = 18,
                                            Data = Geometry.Parse("M19.43,12.98 C19.47,12.66 19.5,12.34 19.5,12 C19.5,11.66 19.47,11.33 19.42,11 L21.54,9.35 C21.73,9.2 21.78,8.93 21.66,8.71 L19.66,5.25 C19.54,5.03 19.27,4.94 19.05,5.03 L16.56,6.03 C16.04,5.63 15.48,5.3 14.87,5.05 L14.5,2.42 C14.46,2.18 14.25,2 14,2 H10 C9.75,2 9.54,2.18 9.5,2.42 L9.13,5.05 C8.52,5.3 7.96,5.64 7.44,6.03 L4.95,5.03 C4.72,4.95 4.46,5.03 4.34,5.25 L2.34,8.71 C2.21,8.93 2.27,9.2 2.46,9.35 L4.58,11 C4.53,11.33 4.5,11.67 4.5,12 C4.5,12.33 4.53,12.66 4.58,12.98 L2.46,14.63 C2.27,14.78 2.21,15.05 2.34,15.27 L4.34,18.73 C4.46,18.95 4.73,19.04 4.95,18.95 L7.44,17.95 C7.96,18.35 8.52,18.68 9.13,18.93 L9.5,21.57 C9.54,21.81 9.75,21.99 10,21.99 H14 C14.25,21.99 14.46,21.81 14.5,21.57 L14.87,18.93 C15.48,18.68 16.04,18.34 16.56,17.95 L19.05,18.95 C19.28,19.03 19.54,18.95 19.66,18.73 L21.66,15.27 C21.78,15.05 21.73,14.78 21.54,14.63 Z M12,15.5 A3.5,3.5 0 1 1 12,8 A3.5,3.5 0 0 1 12,15.5 Z")
                                        }
                                    },
                                    new Border
                                    {
                                        Width = 1,
                                        Height = 28,
                                        Background = Brush.Parse("#E1E6EC"),
                                        Margin = new Thickness(5, 0, 6, 0)
                                    },
                                    new StackPanel
                                    {
                                        MaxWidth = 190,
                                        Margin = new Thickness(0, 0, 4, 0),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Spacing = 1,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                // The signed-in identity is right aligned and cut
                                                // with an ellipsis once it reaches the 190-pixel
                                                // MaxWidth of its stack, so a long account name
                                                // cannot push the buttons out of the row.
                                                [!TextBlock.TextProperty] = new Binding("SignedInAs"),
                                                FontWeight = FontWeight.SemiBold,
                                                FontSize = 12,
                                                Foreground = Brush.Parse("#263342"),
                                                TextAlignment = TextAlignment.Right,
                                                TextTrimming = TextTrimming.CharacterEllipsis
                                            },
                                            new TextBlock
                                            {
                                                Classes = { "caption" },
                                                Text = "Account",
                                                TextAlignment = TextAlignment.Right,
                                                [!Visual.IsVisibleProperty] = new Binding("ShowWorkspace")
                                            }
                                        }
                                    },
                                    new Button
                                    {
                                        Classes = { "quiet" },
                                        [!Button.CommandProperty] = new Binding("SignOutCommand"),
                                        Content = "Sign out",
                                        [!Visual.IsVisibleProperty] = new Binding("ShowWorkspace")
                                    },
                                    exitButton
                                }
                            }
                        }
                    },
                    new Grid
                    {
                        [Grid.RowProperty] = 1,
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        ColumnSpacing = 8,
                        Children =
                        {
                            new Border
                            {
                                // A 7-pixel dot whose corner radius of 4 is at least half its
                                // size, so it renders as a circle. Its colour is bound to
                                // StatusIndicatorBrush, and it is hidden before sign-in while the
                                // status text beside it stays visible.
                                Width = 7,
                                Height = 7,
                                CornerRadius = new CornerRadius(4),
                                [!Border.BackgroundProperty] = new Binding("StatusIndicatorBrush"),
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Visual.IsVisibleProperty] = new Binding("ShowWorkspace")
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 1,
                                Classes = { "caption" },
                                [!TextBlock.TextProperty] = new Binding("StatusText"),
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Static, because it needs no handlers: every input and the button are pure bindings. The card
    /// is fixed at 440 wide and centred in the middle row, and shows only while ShowLogin is true.
    /// </summary>
    private static Control CreateLoginPanel()
    {
        // Visible by ShowLogin, separately from the workspace grid's ShowWorkspace, so the two
        // flags decide between them independently.
        return new Border
        {
            Classes = { "surface" },
            [!Visual.IsVisibleProperty] = new Binding("ShowLogin"),
            Width = 440,
            Padding = new Thickness(28),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Spacing = 13,
                Children =
                {
                    new TextBlock
                    {
                        // The username and password fields use TwoWay bindings so typed text flows
                        // back into the DataContext before SignInCommand runs. PasswordChar only
                        // masks the displayed characters, and the bound Password value still
                        // receives the plain text.
                        Classes = { "page-title" },
                        Text = "Sign in"
                    },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        Text = "Use the same JALDEVIO account as the receiver.",
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBox
                    {
                        PlaceholderText = "Username or email",
                        [!TextBox.TextProperty] = new Binding("Username") { Mode = BindingMode.TwoWay }
                    },
                    new TextBox
                    {
                        PlaceholderText = "Password",
                        PasswordChar = '*',
                        [!TextBox.TextProperty] = new Binding("Password") { Mode = BindingMode.TwoWay }
                    },
                    new Button
                    {
                        Classes = { "primary" },
                        [!Button.CommandProperty] = new Binding("SignInCommand"),
                        Content = "Sign in"
                    }
                }
            }
        };
    }

    /// <summary>
    /// Builds the three-step send card inside a scroller shown by ShowSendFlow. Step 1 picks a
    /// receiver, step 2 collects files into a queue and step 3 sends them. The whole card is one
    /// drop target, so files dropped anywhere on it, not only on the dashed zone, reach the drag
    /// handlers registered at the end.
    /// </summary>
    private Control CreateSendFlowPanel()
    {
        // Created up front so its Click handler can be attached. Column 2 places it in the
        // Auto,*,Auto row of the drop zone, after the icon and the heading.
        var chooseFilesButton = new Button
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "secondary" },
            Content = "Choose files",
            MinWidth = 116,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Choosing files goes through a code-behind handler instead of a bound command, the same
        // way as drag and drop.
        chooseFilesButton.Click += ChooseFiles_Click;

        // AllowDrop must be true for Avalonia to raise the drag and drop events on this border and
        // its children. Without it, the handlers added below never run.
        var dropSurface = new Border
        {
            Classes = { "surface" },
            [DragDrop.AllowDropProperty] = true,
            Child = new StackPanel
            {
                Children =
                {
                    new Grid
                    {
                        // Each step uses an Auto column for its round number and a star column for
                        // the step body. The same layout repeats for steps 2 and 3.
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        ColumnSpacing = 14,
                        Margin = new Thickness(20, 12),
                        Children =
                        {
                            CreateStepNumber("1"),
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Spacing = 7,
                                Children =
                                {
                                    new StackPanel
                                    {
                                        // Title and one-line hint for step 1. A Spacing of 1 keeps
                                        // the two lines visually grouped.
                                        Spacing = 1,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                // The receiver list is disabled through the
                                                // "!IsBusy" path, which negates IsBusy, so the
                                                // selection cannot change while the DataContext
                                                // reports busy work. The Refresh button beside it
                                                // has no such binding.
                                                Classes = { "section-title" },
                                                Text = "Choose a receiver"
                                            },
                                            new TextBlock
                                            {
                                                Classes = { "muted" },
                                                Text = "Select the device that should receive these files.",
                                                TextWrapping = TextWrapping.Wrap
                                            }
                                        }
                                    },
                                    new Grid
                                    {
                                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                        ColumnSpacing = 9,
                                        Children =
                                        {
                                            new ComboBox
                                            {
                                                // The item template ignores its item argument and
                                                // asks BuildReceiverItem for a new control. The
                                                // generated control gets the receiver through the
                                                // DataContext that the list assigns to each item, so
                                                // its content must come from bindings.
                                                // SelectedRecipient is TwoWay, so a choice here
                                                // updates the DataContext and the DataContext can
                                                // preselect an entry.
                                                Classes = { "recipient" },
                                                [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
                                                [!ItemsControl.ItemsSourceProperty] = new Binding("Recipients"),
                                                [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedRecipient") { Mode = BindingMode.TwoWay },
                                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                                ItemTemplate = new FuncDataTemplate<object>((item, _) => BuildReceiverItem())
                                            },
                                            new Button
                                            {
                                                [Grid.ColumnProperty] = 1,
                                                Classes = { "secondary" },
                                                [!Button.CommandProperty] = new Binding("RefreshRecipientsCommand"),
                                                Content = "Refresh",
                                                MinWidth = 84
                                            }
                                        }
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "caption" },
                                        [!TextBlock.TextProperty] = new Binding("RecipientSummary"),
                                        TextWrapping = TextWrapping.Wrap
                                    },
                                    new Border
                                    {
                                        Background = Brush.Parse("#F7F9FB"),
                                        BorderBrush = Brush.Parse("#E2E7ED"),
                                        BorderThickness = new Thickness(1),
                                        CornerRadius = new CornerRadius(8),
                                        Padding = new Thickness(10, 6),
                                        Child = new Grid
                                        {
                                            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*,Auto"),
                                            ColumnSpacing = 9,
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    // Route strip. The two star columns split the
                                                    // leftover width evenly and each draws a 1-pixel
                                                    // line, one on each side of the fixed badge, between
                                                    // the local label and the bound destination. The
                                                    // destination is capped at 220 pixels with an
                                                    // ellipsis so a long name shortens the lines instead
                                                    // of the label.
                                                    Text = "This device",
                                                    FontWeight = FontWeight.SemiBold,
                                                    FontSize = 12,
                                                    Foreground = Brush.Parse("#435164"),
                                                    VerticalAlignment = VerticalAlignment.Center
                                                },
                                                new Border
                                                {
                                                    [Grid.ColumnProperty] = 1,
                                                    Height = 1,
                                                    Background = Brush.Parse("#CAD3DD"),
                                                    VerticalAlignment = VerticalAlignment.Center
                                                },
                                                new Border
                                                {
                                                    [Grid.ColumnProperty] = 2,
                                                    Background = Brush.Parse("#FFF3BF"),
                                                    CornerRadius = new CornerRadius(10),
                                                    Padding = new Thickness(9, 3),
                                                    Child = new TextBlock
                                                    {
                                                        Text = "Direct P2P",
                                                        FontSize = 11,
                                                        FontWeight = FontWeight.Bold,
                                                        Foreground = Brush.Parse("#725B00")
                                                    }
                                                },
                                                new Border
                                                {
                                                    [Grid.ColumnProperty] = 3,
                                                    Height = 1,
                                                    Background = Brush.Parse("#CAD3DD"),
                                                    VerticalAlignment = VerticalAlignment.Center
                                                },
                                                new TextBlock
                                                {
                                                    [Grid.ColumnProperty] = 4,
                                                    [!TextBlock.TextProperty] = new Binding("RouteDestinationText"),
                                                    FontWeight = FontWeight.SemiBold,
                                                    FontSize = 12,
                                                    Foreground = Brush.Parse("#435164"),
                                                    MaxWidth = 220,
                                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                                    VerticalAlignment = VerticalAlignment.Center
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    },
                    CreateDivider(),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        ColumnSpacing = 14,
                        Margin = new Thickness(20, 12),
                        Children =
                        {
                            CreateStepNumber("2"),
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Spacing = 8,
                                Children =
                                {
                                    new StackPanel
                                    {
                                        // Title and hint for step 2.
                                        Spacing = 1,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                // The hint promises that folders are packaged
                                                // automatically, but that work is done by whatever
                                                // handles the added paths, not by anything in this
                                                // layout.
                                                Classes = { "section-title" },
                                                Text = "Add files"
                                            },
                                            new TextBlock
                                            {
                                                Classes = { "muted" },
                                                Text = "Folders are packaged automatically before sending.",
                                                TextWrapping = TextWrapping.Wrap
                                            }
                                        }
                                    },
                                    new Border
                                    {
                                        Height = 76,
                                        Background = Brush.Parse("#FAFBFC"),
                                        BorderBrush = Brush.Parse("#B9C5D1"),
                                        BorderThickness = new Thickness(1),
                                        CornerRadius = new CornerRadius(10),
                                        Padding = new Thickness(14, 8),
                                        Child = new Grid
                                        {
                                            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                                            ColumnSpacing = 12,
                                            VerticalAlignment = VerticalAlignment.Center,
                                            Children =
                                            {
                                                new PathIcon
                                                {
                                                    // The drop zone has a fixed height of 76. Its arrow
                                                    // glyph and bound DropHeadingText sit beside the
                                                    // Choose files button, and the heading is cut with
                                                    // an ellipsis so a long text cannot push the button
                                                    // out of view.
                                                    Width = 24,
                                                    Height = 24,
                                                    Foreground = Brush.Parse("#718095"),
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    Data = Geometry.Parse("M5,20 H19 V18 H5 Z M19,9 H15 V3 H9 V9 H5 L12,16 Z")
                                                },
                                                new TextBlock
                                                {
                                                    [Grid.ColumnProperty] = 1,
                                                    [!TextBlock.TextProperty] = new Binding("DropHeadingText"),
                                                    FontSize = 16,
                                                    FontWeight = FontWeight.Bold,
                                                    Foreground = Brush.Parse("#263342"),
                                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                                    VerticalAlignment = VerticalAlignment.Center
                                                },
                                                chooseFilesButton
                                            }
                                        }
                                    },
                                    new Grid
                                    {
                                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                        ColumnSpacing = 10,
                                        Children =
                                        {
                                            new StackPanel
                                            {
                                                // Queue header: the label with a bound count on the
                                                // left, and on the right a Clear queue button shown
                                                // only while HasQueuedFiles is true.
                                                Spacing = 1,
                                                Children =
                                                {
                                                    new TextBlock
                                                    {
                                                        // Fixed label. The number of files comes from
                                                        // QueueCountText below.
                                                        Text = "Queue",
                                                        FontWeight = FontWeight.Bold,
                                                        Foreground = Brush.Parse("#263342")
                                                    },
                                                    new TextBlock
                                                    {
                                                        Classes = { "caption" },
                                                        [!TextBlock.TextProperty] = new Binding("QueueCountText")
                                                    }
                                                }
                                            },
                                            new Button
                                            {
                                                [Grid.ColumnProperty] = 1,
                                                Classes = { "quiet" },
                                                [!Button.CommandProperty] = new Binding("ClearQueueCommand"),
                                                Content = "Clear queue",
                                                [!Visual.IsVisibleProperty] = new Binding("HasQueuedFiles")
                                            }
                                        }
                                    },
                                    new Border
                                    {
                                        Background = Brush.Parse("#FBFCFD"),
                                        BorderBrush = Brush.Parse("#E0E6EC"),
                                        BorderThickness = new Thickness(1),
                                        CornerRadius = new CornerRadius(8),
                                        Height = 82,
                                        Padding = new Thickness(8),
                                        Child = new Grid
                                        {
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    // The queue box has a fixed Height of 82 and a
                                                    // Padding of 8, so the inner area is 82 minus two
                                                    // 1-pixel borders minus 16, which is 64, matching
                                                    // the ScrollViewer MaxHeight. The empty message and
                                                    // the list share one cell and are toggled by
                                                    // separate flags, ShowEmptyQueue and HasQueuedFiles,
                                                    // so they are shown correctly only when the
                                                    // DataContext keeps those two flags opposite.
                                                    Classes = { "muted" },
                                                    Text = "No files added yet.",
                                                    HorizontalAlignment = HorizontalAlignment.Center,
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    [!Visual.IsVisibleProperty] = new Binding("ShowEmptyQueue")
                                                },
                                                new ScrollViewer
                                                {
                                                    MaxHeight = 64,
                                                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                                    [!Visual.IsVisibleProperty] = new Binding("HasQueuedFiles"),
                                                    Content = new ItemsControl
                                                    {
                                                        [!ItemsControl.ItemsSourceProperty] = new Binding("QueuedFiles"),
                                                        ItemTemplate = new FuncDataTemplate<object>((item, _) => BuildTransferItem())
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    },
                    CreateDivider(),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                        ColumnSpacing = 14,
                        Margin = new Thickness(20, 12),
                        Children =
                        {
                            CreateStepNumber("3"),
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                VerticalAlignment = VerticalAlignment.Center,
                                Spacing = 2,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // Step 3 shows the bound destination and mode text beside
                                        // the send button. The button's label comes from
                                        // SendButtonText. It can be used only while CanSendQueued
                                        // is true and, because a command is bound, while that
                                        // command can run. The primary disabled style fades it
                                        // otherwise.
                                        Classes = { "section-title" },
                                        Text = "Send"
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "muted" },
                                        [!TextBlock.TextProperty] = new Binding("SendDestinationText"),
                                        TextWrapping = TextWrapping.Wrap
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "caption" },
                                        [!TextBlock.TextProperty] = new Binding("SendModeText"),
                                        TextWrapping = TextWrapping.Wrap
                                    }
                                }
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 2,
                                Classes = { "primary" },
                                [!Button.CommandProperty] = new Binding("SendQueuedCommand"),
                                [!ContentControl.ContentProperty] = new Binding("SendButtonText"),
                                [!InputElement.IsEnabledProperty] = new Binding("CanSendQueued"),
                                MinWidth = 190,
                                Height = 44,
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        }
                    }
                }
            }
        };
        // Added after construction because the border is held in a local. Drag events bubble from
        // the element under the pointer, so a drag over the receiver list or the queue still
        // reaches this handler.
        dropSurface.AddHandler(DragDrop.DragOverEvent, Files_DragOver);
        // The drop handler is registered on the same border, so a drop anywhere on the card is
        // handled here.
        dropSurface.AddHandler(DragDrop.DropEvent, Files_Drop);

        // Horizontal scrolling is disabled so the content is measured to the window width and
        // wrapping text breaks lines. The vertical bar appears only when the card is taller than
        // the middle row.
        return new ScrollViewer
        {
            [!Visual.IsVisibleProperty] = new Binding("ShowSendFlow"),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new StackPanel
                    {
                        // Page heading above the card. It sits outside dropSurface, so dropping on
                        // it does not reach the file handlers.
                        Spacing = 3,
                        Children =
                        {
                            new TextBlock
                            {
                                // Same page-title class as the chat and settings headings, so the
                                // panels switch without the heading jumping in size.
                                Classes = { "page-title" },
                                Text = "Send files"
                            },
                            new TextBlock
                            {
                                Classes = { "muted" },
                                Text = "Choose a receiver, add files and send them directly from this device.",
                                TextWrapping = TextWrapping.Wrap
                            }
                        }
                    },
                    dropSurface
                }
            }
        };
    }

    /// <summary>
    /// The chat panel uses three rows. The Auto header and composer keep their natural height and
    /// the star row of messages takes everything between them. It shows only while ShowChatPanel is
    /// true, inside the workspace grid.
    /// </summary>
    private Control CreateChatPanel()
    {
        // The padding of 24 matches the settings card, so switching panels keeps the same inset.
        return new Border
        {
            Classes = { "surface" },
            [!Visual.IsVisibleProperty] = new Binding("ShowChatPanel"),
            Padding = new Thickness(24),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                RowSpacing = 15,
                Children =
                {
                    new Grid
                    {
                        // Four columns: back button, the expanding title block, the message count
                        // and Clear. Only the title column stretches, so the count and button stay
                        // right-aligned.
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                        ColumnSpacing = 10,
                        Children =
                        {
                            CreateBackButton(),
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Spacing = 2,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The chat status text under the title is bound and wraps,
                                        // so a long status grows the header row instead of being
                                        // cut.
                                        Classes = { "page-title" },
                                        Text = "Chat"
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "muted" },
                                        [!TextBlock.TextProperty] = new Binding("ChatStatusText"),
                                        TextWrapping = TextWrapping.Wrap
                                    }
                                }
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 2,
                                Classes = { "caption" },
                                [!TextBlock.TextProperty] = new Binding("ChatMessageCountText"),
                                VerticalAlignment = VerticalAlignment.Center
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 3,
                                Classes = { "quiet" },
                                [!Button.CommandProperty] = new Binding("ClearChatCommand"),
                                Content = "Clear"
                            }
                        }
                    },
                    new Border
                    {
                        [Grid.RowProperty] = 1,
                        Background = Brush.Parse("#FBFCFD"),
                        BorderBrush = Brush.Parse("#E0E6EC"),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(9),
                        Padding = new Thickness(13),
                        Child = new Grid
                        {
                            Children =
                            {
                                new TextBlock
                                {
                                    // As with the file queue, the empty message and the message
                                    // list overlay one cell and are driven by two separate flags,
                                    // ShowNoChatMessages and HasChatMessages. Each message control
                                    // comes from BuildChatMessageItem and takes the message as its
                                    // DataContext, since the item argument is ignored.
                                    Classes = { "muted" },
                                    Text = "No chat messages yet.",
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    [!Visual.IsVisibleProperty] = new Binding("ShowNoChatMessages")
                                },
                                new ScrollViewer
                                {
                                    [!Visual.IsVisibleProperty] = new Binding("HasChatMessages"),
                                    Content = new ItemsControl
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("ChatMessages"),
                                        ItemTemplate = new FuncDataTemplate<object>((item, _) => BuildChatMessageItem())
                                    }
                                }
                            }
                        }
                    },
                    new Grid
                    {
                        [Grid.RowProperty] = 2,
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        ColumnSpacing = 10,
                        Children =
                        {
                            new TextBox
                            {
                                // The TwoWay binding writes the typed text into ChatMessageText,
                                // which SendChatMessageCommand on the button beside it can read.
                                // The fixed Width of 82 keeps the button steady while the text box
                                // takes the rest of the row.
                                PlaceholderText = "Type a message...",
                                [!TextBox.TextProperty] = new Binding("ChatMessageText") { Mode = BindingMode.TwoWay }
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 1,
                                Classes = { "primary" },
                                [!Button.CommandProperty] = new Binding("SendChatMessageCommand"),
                                Content = "Send",
                                Width = 82
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Static, because every control is bound. The card is capped at 680 wide and centred inside a
    /// vertical scroller, so on a tall window it stays at its natural height and on a short one it
    /// scrolls.
    /// </summary>
    private static Control CreateSettingsPanel()
    {
        // Visible only while ShowSettingsPanel is true. Like the send flow scroller, it disables
        // horizontal scrolling so wrapped text fits the width.
        return new ScrollViewer
        {
            [!Visual.IsVisibleProperty] = new Binding("ShowSettingsPanel"),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border
            {
                Classes = { "surface" },
                Padding = new Thickness(24),
                MaxWidth = 680,
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new StackPanel
                {
                    Spacing = 20,
                    Children =
                    {
                        new Grid
                        {
                            // The header uses the shared back button and a title block. It has no
                            // right-hand actions, unlike the chat header.
                            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                            ColumnSpacing = 10,
                            Children =
                            {
                                CreateBackButton(),
                                new StackPanel
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Spacing = 2,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // The subtitle is fixed text here, whereas chat binds
                                            // its subtitle.
                                            Classes = { "page-title" },
                                            Text = "Settings"
                                        },
                                        new TextBlock
                                        {
                                            Classes = { "muted" },
                                            Text = "Control how Sender behaves on this device."
                                        }
                                    }
                                }
                            }
                        },
                        CreateDivider(),
                        new StackPanel
                        {
                            Spacing = 15,
                            Children =
                            {
                                new CheckBox
                                {
                                    // Each option is a TwoWay binding on IsChecked, so toggling
                                    // writes straight to the DataContext with no save step in this
                                    // view. Three labels are bound text, while the browser engine
                                    // option has fixed text and is shown only when
                                    // ShowBrowserEngineSetting is true.
                                    [!ContentControl.ContentProperty] = new Binding("AutoSendAddedFilesText"),
                                    [!ToggleButton.IsCheckedProperty] = new Binding("AutoSendDroppedFiles") { Mode = BindingMode.TwoWay }
                                },
                                new CheckBox
                                {
                                    [!ContentControl.ContentProperty] = new Binding("ShowWindowForExternalSendText"),
                                    [!ToggleButton.IsCheckedProperty] = new Binding("ShowWindowForExternalSend") { Mode = BindingMode.TwoWay }
                                },
                                new CheckBox
                                {
                                    Content = "Show browser engine window",
                                    [!ToggleButton.IsCheckedProperty] = new Binding("ShowBrowserWindow") { Mode = BindingMode.TwoWay },
                                    [!Visual.IsVisibleProperty] = new Binding("ShowBrowserEngineSetting")
                                },
                                new CheckBox
                                {
                                    [!ContentControl.ContentProperty] = new Binding("HideWindowAfterSendText"),
                                    [!ToggleButton.IsCheckedProperty] = new Binding("HideWindowAfterSend") { Mode = BindingMode.TwoWay }
                                },
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 8,
                                    Children =
                                    {
                                        new Button
                                        {
                                            // Check for updates always shows. Download update
                                            // appears only while UpdateAvailable is true, and the
                                            // UpdateStatus text below reports the result in words.
                                            Classes = { "secondary" },
                                            [!Button.CommandProperty] = new Binding("CheckForUpdatesCommand"),
                                            Content = "Check for updates"
                                        },
                                        new Button
                                        {
                                            Classes = { "primary" },
                                            [!Button.CommandProperty] = new Binding("DownloadUpdateCommand"),
                                            Content = "Download update",
                                            [!Visual.IsVisibleProperty] = new Binding("UpdateAvailable")
                                        }
                                    }
                                },
                                new TextBlock
                                {
                                    Classes = { "muted" },
                                    [!TextBlock.TextProperty] = new Binding("UpdateStatus"),
                                    TextWrapping = TextWrapping.Wrap
                                }
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Returns the round step marker. Its size and circle shape come from the step-number style,
    /// and this method only adds the centred, bold label, for example "1" for the receiver step.
    /// </summary>
    private static Border CreateStepNumber(string number)
    {
        // Centring the text both ways keeps a single digit in the middle of the 30-pixel circle.
        return new Border
        {
            Classes = { "step-number" },
            Child = new TextBlock
            {
                Text = number,
                FontWeight = FontWeight.ExtraBold,
                Foreground = Brush.Parse("#0E2566"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
    }

    /// <summary>
    /// A 1-pixel line. With no width or alignment set, it stretches across its parent, which is how
    /// it separates the steps and the settings sections.
    /// </summary>
    private static Border CreateDivider()
    {
        // A new border is returned on every call, because a control can have only one parent and
        // the divider is used three times.
        return new Border
        {
            Height = 1,
            Background = Brush.Parse("#E7EBF0")
        };
    }

    /// <summary>
    /// Shared by the chat and settings headers. Each call builds a new button, because one control
    /// cannot sit in two places in the tree. It binds OpenSendFlowCommand, so both panels return to
    /// the send flow the same way.
    /// </summary>
    private static Button CreateBackButton()
    {
        // Uses the icon style, so its 18-pixel arrow fits the round button exactly like the header
        // icons. The automation name describes the action because the button has no text.
        return new Button
        {
            Classes = { "icon" },
            [!Button.CommandProperty] = new Binding("OpenSendFlowCommand"),
            [ToolTip.TipProperty] = "Back to files",
            [AutomationProperties.NameProperty] = "Back to send files",
            Content = new PathIcon
            {
                Width = 18,
                Height = 18,
                Data = Geometry.Parse("M20,11 H7.83 L13.42,5.41 L12,4 L4,12 L12,20 L13.41,18.59 L7.83,13 H20 Z")
            }
        };
    }
}
