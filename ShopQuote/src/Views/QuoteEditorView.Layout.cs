/*
 * Builds the quote editor's whole visual tree in code: a three-row grid with a header, a scrolling
 * editor and a footer of totals. Every control gets its text, items, selection, visibility,
 * enabled state and commands through string-path bindings. These resolve against the view's data
 * context at runtime, so a misspelled path is not caught at compile time. Small static helpers
 * create the repeated pieces (field labels, bound text, command buttons, pickers, number inputs,
 * notes boxes), and data templates render the part cards and picker items. BuildLayout is the only
 * instance method and must run for the view to have any content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ShopQuote.Core.Domain;
using ShopQuote.ViewModels;

namespace ShopQuote.Views
{
    public partial class QuoteEditorView : UserControl
    {
        /// <summary>
        /// One brush shared by the missing-customer notice and the delete confirmation hint; it is
        /// static and immutable, so every view instance reuses it.
        /// </summary>
        private static readonly IBrush WarningBrush = new ImmutableSolidColorBrush(0xFF8C3A2F);
        /// <summary>
        /// Used by both fine-print lines under the quote total.
        /// </summary>
        private static readonly IBrush FooterNoteBrush = new ImmutableSolidColorBrush(0xFF8FB9A0);

        /// <summary>
        /// Builds the page and assigns it as Content, replacing anything already there. Each
        /// section builder sets its own Grid row, so the order of the Add calls does not decide
        /// placement. The star middle row gives the editor all the height left after the header and
        /// footer take their natural size.
        /// </summary>
        private void BuildLayout()
        {
            // The page background is set on the view itself, behind all three rows.
            Background = new ImmutableSolidColorBrush(0xFFE4DCCE);

            var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
            root.Children.Add(BuildHeader());
            root.Children.Add(BuildEditor());
            root.Children.Add(BuildFooter());
            Content = root;

            // Attaches a new, empty name scope to the view and completes it at once; none of the
            // controls built above are registered in it.
            var nameScope = new NameScope();
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// The header stacks a top bar above three banners, and each banner appears only while its
        /// view-model flag is true. The method is static, so it reads no view state and depends
        /// only on its bindings.
        /// </summary>
        private static Control BuildHeader()
        {
            var allQuotes = CommandButton("All quotes", "BackCommand", "primary");
            allQuotes.VerticalAlignment = VerticalAlignment.Center;

            // Heading is bound, so the title follows the view model's Heading text.
            var title = BoundText("Heading");
            title.FontSize = 26;
            title.FontWeight = FontWeight.SemiBold;
            var titlePanel = new StackPanel
            {
                Margin = new Thickness(16, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Children = { title }
            };
            // Column 1 is the star column, so the title gets whatever width the back button and
            // the action buttons leave.
            Grid.SetColumn(titlePanel, 1);

            // Save and Export PDF share the CanChange flag, so both are disabled together whenever
            // it is false.
            var save = CommandButton("Save", "SaveCommand", "save");
            save.Bind(InputElement.IsEnabledProperty, new Binding("CanChange"));
            var exportPdf = CommandButton("Export PDF", "ExportPdfCommand", "primary");
            exportPdf.Bind(InputElement.IsEnabledProperty, new Binding("CanChange"));
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { save, exportPdf }
            };
            Grid.SetColumn(actions, 2);

            var topBar = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { allQuotes, titlePanel, actions }
            };

            // This banner is shown while ShowViewOnly is true. Its text is fixed, unlike the bound
            // status text below.
            var licenseBanner = new Border
            {
                Child = new TextBlock
                {
                    Text = "A license key is required to change this quote or export a PDF.",
                    TextWrapping = TextWrapping.Wrap
                }
            };
            licenseBanner.Classes.Add("banner");
            licenseBanner.Bind(Visual.IsVisibleProperty, new Binding("ShowViewOnly"));

            var statusText = BoundText("StatusMessage");
            statusText.TextWrapping = TextWrapping.Wrap;
            // The discard and keep-editing buttons live inside the status banner. They appear only
            // when both HasStatus (on the banner) and HasPendingLeave (on this panel) are true.
            var confirmDiscard = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    CommandButton("Discard unsaved edits", "DiscardAndLeaveCommand", "danger"),
                    CommandButton("Keep editing", "KeepEditingCommand", "quiet")
                }
            };
            confirmDiscard.Bind(Visual.IsVisibleProperty, new Binding("HasPendingLeave"));
            var statusBanner = new Border
            {
                Child = new StackPanel { Spacing = 8, Children = { statusText, confirmDiscard } }
            };
            statusBanner.Classes.Add("banner");
            // Adds the error class while StatusIsError is true and removes it when false, so a
            // single banner serves both plain and error messages.
            statusBanner.BindClass("error", new Binding("StatusIsError"), null!);
            statusBanner.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));

            var errorText = BoundText("MarginWarning");
            errorText.TextWrapping = TextWrapping.Wrap;
            // This banner always carries the error class; only its visibility changes, through
            // HasMarginWarning.
            var errorBanner = new Border { Child = errorText };
            errorBanner.Classes.Add("banner");
            errorBanner.Classes.Add("error");
            errorBanner.Bind(Visual.IsVisibleProperty, new Binding("HasMarginWarning"));

            // The one-unit bottom border separates the header from the scrolling editor below it.
            var header = new Border
            {
                Padding = new Thickness(28, 22, 28, 16),
                BorderBrush = new ImmutableSolidColorBrush(0xFFE4D9C8),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = new StackPanel
                {
                    Spacing = 12,
                    Children = { topBar, licenseBanner, statusBanner, errorBanner }
                }
            };
            // Row 0 is Auto, so the header is only as tall as its top bar plus whichever banners
            // are visible.
            Grid.SetRow(header, 0);
            return header;
        }

        /// <summary>
        /// The middle row holds everything that scrolls. The StackPanel order below is the
        /// top-to-bottom order on screen: details, saved part cards, quote actions, the line-item
        /// composer, the finished note, then the delete controls.
        /// </summary>
        private static Control BuildEditor()
        {
            // Parts render as fixed 240-wide cards in a wrap panel. The parent stack is capped at
            // 980 wide: three cards need 3×240 + 2×20 = 760, and a fourth would need 1020, so at
            // most three cards fit on a line before wrapping.
            var partCards = new ItemsControl
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                ItemsPanel = new FuncTemplate<Panel?>(() =>
                    new WrapPanel { Name = "QuoteCardWrap", ItemSpacing = 20, LineSpacing = 10 }),
                ItemTemplate = QuotePartCardTemplate()
            };
            partCards.Bind(ItemsControl.ItemsSourceProperty, new Binding("Parts"));

            var quoteActions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    CommandButton("ADD LINE ITEM", "BeginPartCommand", "addline"),
                    CommandButton("SAVE QUOTE", "SaveCommand", "primary")
                }
            };
            // The add-line and save buttons show and hide together under ShowQuoteActions.
            quoteActions.Bind(Visual.IsVisibleProperty, new Binding("ShowQuoteActions"));

            // The finished note has its own flag, QuoteFinished, separate from the quote actions
            // above it.
            var finished = new TextBlock { Text = "Quote finished. Save or export the PDF.", FontSize = 16 };
            finished.Bind(Visual.IsVisibleProperty, new Binding("QuoteFinished"));

            // What a press does is decided by DeleteCommand on the view model. The hint below
            // shows only while ConfirmDelete is true.
            var deleteQuote = CommandButton("Delete quote", "DeleteCommand", "danger");
            deleteQuote.HorizontalAlignment = HorizontalAlignment.Left;
            deleteQuote.Bind(Visual.IsVisibleProperty, new Binding("CanDelete"));

            var confirmDelete = new TextBlock { Foreground = WarningBrush, Text = "Press delete again to confirm." };
            confirmDelete.Bind(Visual.IsVisibleProperty, new Binding("ConfirmDelete"));

            // The 980 cap stops wide windows from stretching the inputs. The margin lies outside
            // that cap, so the column can take up to 980 + 28 + 28 = 1036 horizontally.
            var scroller = new ScrollViewer
            {
                Content = new StackPanel
                {
                    MaxWidth = 980,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(28, 12, 28, 20),
                    Spacing = 10,
                    Children =
                    {
                        BuildDetailsCard(),
                        partCards,
                        quoteActions,
                        BuildLineItemCard(),
                        finished,
                        deleteQuote,
                        confirmDelete
                    }
                }
            };
            // Row 1 is the star row, so this scroller gets the leftover height and scrolls when
            // its content is taller.
            Grid.SetRow(scroller, 1);
            return scroller;
        }

        /// <summary>
        /// Customer, date, lead time and notes sit in one card that has two states. The collapsed
        /// summary row and the full details share one Panel and occupy the same space.
        /// HeaderCollapsed shows the summary and its negation shows the details, so exactly one of
        /// them is visible at a time.
        /// </summary>
        private static Control BuildDetailsCard()
        {
            // The collapsed summary shows only the customer name.
            var summary = BoundText("HeaderCustomerName");
            summary.FontSize = 18;
            summary.FontWeight = FontWeight.SemiBold;
            summary.VerticalAlignment = VerticalAlignment.Center;

            // This arrow button sits in the Auto column, so the customer name takes the rest of
            // the row's width.
            var expand = CommandButton("▼", "ExpandHeaderCommand", "quiet");
            Grid.SetColumn(expand, 1);
            ToolTip.SetTip(expand, "Show customer, date, lead time, and notes");

            var collapsedRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children = { summary, expand }
            };
            collapsedRow.Bind(Visual.IsVisibleProperty, new Binding("HeaderCollapsed"));

            // The picker is disabled when HasCustomers is false. The notice below binds the
            // negated path !HasCustomers, so the picker's enabled state and the notice's
            // visibility flip together.
            var customerPicker = Picker("Customers", "SelectedCustomer");
            customerPicker.HorizontalAlignment = HorizontalAlignment.Stretch;
            customerPicker.PlaceholderText = "Choose a customer";
            customerPicker.Bind(InputElement.IsEnabledProperty, new Binding("HasCustomers"));
            // A FuncDataTemplate typed for Customer, so customer items display only their Name.
            customerPicker.ItemTemplate = new FuncDataTemplate<Customer>((_, _) => BoundText("Name"));

            var noCustomers = new TextBlock
            {
                Margin = new Thickness(0, 4, 0, 0),
                Foreground = WarningBrush,
                TextWrapping = TextWrapping.Wrap,
                Text = "Add a customer first. Guest quotes are not in this version."
            };
            noCustomers.Bind(Visual.IsVisibleProperty, new Binding("!HasCustomers"));

            var customerColumn = new StackPanel
            {
                Spacing = 0,
                MaxWidth = 575,
                Children = { FieldLabel("CUSTOMER"), customerPicker, noCustomers }
            };

            // Month, day and year are three separate pickers, each with its own item list and
            // selected value. Their widths are fixed at 134, 76 and 96.
            var datePickers = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children =
                {
                    DatePartPicker("Months", "SelectedMonthName", 134),
                    DatePartPicker("Days", "SelectedDay", 76),
                    DatePartPicker("Years", "SelectedYear", 96)
                }
            };
            var dateColumn = new StackPanel { Spacing = 0, Children = { FieldLabel("DATE"), datePickers } };
            Grid.SetColumn(dateColumn, 1);

            // The customer column stretches, and the date column takes only its natural width on
            // the right, with a 12-unit gap.
            var customerAndDate = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 12,
                Children = { customerColumn, dateColumn }
            };

            // Whole business days from 0 to 3650, stepping by 1. The format "0" shows no decimals,
            // so a value of 12.6 would display as 13.
            var leadTime = NumberInput("LeadBusinessDays", 0m, 3650m, 1m, "0", 120);
            leadTime.HorizontalAlignment = HorizontalAlignment.Left;
            var leadTimeColumn = new StackPanel
            {
                Spacing = 0,
                HorizontalAlignment = HorizontalAlignment.Left,
                Children = { FieldLabel("LEAD TIME (bus. days)"), leadTime }
            };

            // The placeholder tells the user these notes appear on the customer PDF; the view
            // itself only binds the text.
            var customerNotes = new StackPanel
            {
                Children =
                {
                    FieldLabel("CUSTOMER NOTES"),
                    NotesBox("CustomerNotes", "Customer-facing Notes: Printed on the customer PDF")
                }
            };
            // Internal notes use the same notes box; only the bound path and the placeholder
            // differ.
            var internalNotes = new StackPanel
            {
                Children =
                {
                    FieldLabel("INTERNAL NOTES"),
                    NotesBox("InternalNotes", "Shop notes. Never printed on the customer PDF.")
                }
            };

            // The details also disable as one block when CanChange is false, which turns off every
            // input inside without binding each one.
            var details = new StackPanel
            {
                Spacing = 8,
                Children = { customerAndDate, leadTimeColumn, customerNotes, internalNotes }
            };
            details.Bind(Visual.IsVisibleProperty, new Binding("!HeaderCollapsed"));
            details.Bind(InputElement.IsEnabledProperty, new Binding("CanChange"));

            // A Panel layers its children in the same space instead of stacking them, which is
            // what lets the two header states swap in place.
            var card = new Border { Child = new Panel { Children = { collapsedRow, details } } };
            card.Classes.Add("card");
            return card;
        }

        /// <summary>
        /// Builds the composer for a new line item: part fields, material, a list of draft steps,
        /// then process, machine and cost inputs, each shown by its own flag, and a button row. The
        /// whole card hides when ShowComposer is false.
        /// </summary>
        private static Control BuildLineItemCard()
        {
            var heading = new TextBlock { Text = "ADD LINE ITEM", FontSize = 18, FontWeight = FontWeight.SemiBold };

            // The placeholder is sample text only; the entered value goes to DraftPartNumber.
            var partNumber = new TextBox
            {
                PlaceholderText = "BRK-1042",
                Width = 140,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            partNumber.Bind(TextBox.TextProperty, new Binding("DraftPartNumber"));

            // Quantity has a minimum of 1, so the spinner cannot go down to zero; the upper bound
            // is 100000.
            var quantity = NumberInput("DraftQuantity", 1m, 100000m, 1m, "0", 140);
            quantity.HorizontalAlignment = HorizontalAlignment.Left;

            var partRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children =
                {
                    new StackPanel { Spacing = 0, Children = { FieldLabel("PART#"), partNumber } },
                    new StackPanel { Spacing = 0, Children = { FieldLabel("QTY"), quantity } }
                }
            };

            var description = new TextBox { PlaceholderText = "Shown on the customer PDF" };
            description.Bind(TextBox.TextProperty, new Binding("DraftDescription"));
            var descriptionColumn = new StackPanel
            {
                Spacing = 0,
                Width = 225,
                HorizontalAlignment = HorizontalAlignment.Left,
                Children = { FieldLabel("DESCRIPTION"), description }
            };

            // The material picker's items and selected box show each material's Grade.
            var materialPicker = Picker("Materials", "SelectedMaterial");
            materialPicker.Width = 147;
            materialPicker.HorizontalAlignment = HorizontalAlignment.Left;
            materialPicker.PlaceholderText = "Choose a material";
            materialPicker.ItemTemplate = MaterialTemplate();

            // This picker and the internal-cost basis picker both draw from CostBases but keep
            // separate selections. Bottom alignment sets it level with the cost box beside it, not
            // with the label above.
            var materialCostBasis = Picker("CostBases", "SelectedMaterialBasis");
            materialCostBasis.Width = 96;
            materialCostBasis.FontSize = 12;
            materialCostBasis.VerticalAlignment = VerticalAlignment.Bottom;
            materialCostBasis.ItemTemplate = BasisChoiceTemplate();

            // The material cost uses the money format "0.00" with a range of 0 to 1,000,000, so
            // 12.5 displays as 12.50.
            var materialRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children =
                {
                    new StackPanel { Spacing = 0, Width = 147, Children = { FieldLabel("MATERIAL"), materialPicker } },
                    new StackPanel
                    {
                        Spacing = 0,
                        Children =
                        {
                            FieldLabel("MATERIAL COST"),
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    NumberInput("DraftMaterialCost", 0m, 1000000m, 1m, "0.00", 136),
                                    materialCostBasis
                                }
                            }
                        }
                    }
                }
            };

            // The draft-step list hides while HasDraftSteps is false. Each row's content comes
            // from BuildProcessRow through DraftStepRowTemplate.
            var steps = new ItemsControl { ItemTemplate = DraftStepRowTemplate() };
            steps.Bind(ItemsControl.ItemsSourceProperty, new Binding("DraftSteps"));
            steps.Bind(Visual.IsVisibleProperty, new Binding("HasDraftSteps"));

            // The process picker column shows only while ShowProcessPicker is true, and items
            // display their Name.
            var processPicker = Picker("Processes", "SelectedProcess");
            processPicker.HorizontalAlignment = HorizontalAlignment.Stretch;
            processPicker.PlaceholderText = "Choose a process";
            processPicker.ItemTemplate = new FuncDataTemplate<PostProcess>((_, _) => BoundText("Name"));
            var processColumn = new StackPanel
            {
                Spacing = 0,
                MaxWidth = 210,
                Children = { FieldLabel("ADD LINE ITEM PROCESS"), processPicker }
            };
            processColumn.Bind(Visual.IsVisibleProperty, new Binding("ShowProcessPicker"));

            // Machine options display their Label. MinWidth keeps the picker at least 360 wide
            // even when the labels are short.
            var machinePicker = Picker("MachineOptions", "SelectedMachine");
            machinePicker.HorizontalAlignment = HorizontalAlignment.Left;
            machinePicker.MinWidth = 360;
            machinePicker.PlaceholderText = "Choose a machine";
            machinePicker.ItemTemplate = new FuncDataTemplate<MachineOption>((_, _) => BoundText("Label"));
            var machineColumn = new StackPanel { Spacing = 8, Children = { FieldLabel("MACHINE"), machinePicker } };
            machineColumn.Bind(Visual.IsVisibleProperty, new Binding("ShowMachinePicker"));

            // Setup and run hours step by 0.25 from 0 to 1000. The format "0.####" shows up to
            // four decimals and drops trailing zeros, so 1.5 displays as 1.5 and 2 as 2. All three
            // fields appear together under ShowMachineFields.
            var machineInputs = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 16,
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 0,
                        Children = { FieldLabel("SETUP HRS"), NumberInput("DraftSetupHours", 0m, 1000m, 0.25m, "0.####", 140) }
                    },
                    new StackPanel
                    {
                        Spacing = 0,
                        Children = { FieldLabel("RUN HRS/PART"), NumberInput("DraftRunHours", 0m, 1000m, 0.25m, "0.####", 140) }
                    },
                    new StackPanel
                    {
                        Spacing = 0,
                        Children =
                        {
                            FieldLabel("SETUP MATERIALS/SPECIAL TOOLING COST"),
                            NumberInput("DraftSetupMaterials", 0m, 1000000m, 1m, "0.00", 180)
                        }
                    }
                }
            };
            machineInputs.Bind(Visual.IsVisibleProperty, new Binding("ShowMachineFields"));

            // This second input is bound to the same DraftRunHours path as the run-hours field
            // above, so both show one value. ShowRunHours decides when this single field is shown.
            var runOnlyHours = NumberInput("DraftRunHours", 0m, 1000m, 0.25m, "0.####", 140);
            runOnlyHours.HorizontalAlignment = HorizontalAlignment.Left;
            var runOnlyInputs = new StackPanel { Spacing = 0, Children = { FieldLabel("RUN HRS/PART"), runOnlyHours } };
            runOnlyInputs.Bind(Visual.IsVisibleProperty, new Binding("ShowRunHours"));

            // Uses the same CostBases list as the material basis picker, but its selection goes to
            // SelectedInternalBasis.
            var internalCostBasis = Picker("CostBases", "SelectedInternalBasis");
            internalCostBasis.Width = 96;
            internalCostBasis.FontSize = 12;
            internalCostBasis.HorizontalAlignment = HorizontalAlignment.Left;
            internalCostBasis.ItemTemplate = BasisChoiceTemplate();

            // Internal cost uses the "0.00" money format with a range of 0 to 1,000,000. The basis
            // picker is bottom-aligned to sit level with the number box.
            var internalCostInputs = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 0,
                        Children = { FieldLabel("INTERNAL COST"), NumberInput("DraftInternalCost", 0m, 1000000m, 1m, "0.00", 160) }
                    },
                    new StackPanel
                    {
                        Spacing = 0,
                        Width = 96,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Children = { internalCostBasis }
                    }
                }
            };
            internalCostInputs.Bind(Visual.IsVisibleProperty, new Binding("ShowInternalCost"));

            // The add button and the save/remove pair are driven by different flags, so the row
            // can show either the start action or the actions for the step in progress.
            var addProcess = CommandButton("ADD LINE ITEM PROCESS", "StartAddProcessCommand", "primary");
            addProcess.Bind(Visual.IsVisibleProperty, new Binding("ShowAddProcessButton"));
            var saveProcess = CommandButton("SAVE PROCESS", "CommitProcessCommand", "primary");
            saveProcess.Bind(Visual.IsVisibleProperty, new Binding("ShowStepActions"));
            var removeProcess = CommandButton("REMOVE PROCESS", "RemoveProcessCommand", "quiet");
            removeProcess.Bind(Visual.IsVisibleProperty, new Binding("ShowStepActions"));

            // Placed in the Auto column of the row grid, so it stays at the right edge while the
            // process buttons fill from the left.
            var saveLineItem = CommandButton("SAVE LINE ITEM", "CompletePartCommand", "save");
            saveLineItem.HorizontalAlignment = HorizontalAlignment.Right;
            saveLineItem.Bind(Visual.IsVisibleProperty, new Binding("ShowSaveLineItem"));
            Grid.SetColumn(saveLineItem, 1);

            var buttonRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { addProcess, saveProcess, removeProcess }
                    },
                    saveLineItem
                }
            };

            // Child order sets the vertical order of the composer sections. Each section hides on
            // its own flag, and hidden sections take no space in the stack.
            var card = new Border
            {
                Child = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        heading,
                        partRow,
                        descriptionColumn,
                        materialRow,
                        steps,
                        processColumn,
                        machineColumn,
                        machineInputs,
                        runOnlyInputs,
                        internalCostInputs,
                        buttonRow
                    }
                }
            };
            card.Classes.Add("card");
            card.Bind(Visual.IsVisibleProperty, new Binding("ShowComposer"));
            return card;
        }

        /// <summary>
        /// A dark totals bar, with internal cost on the left in the star column and the customer
        /// total right-aligned in the Auto column.
        /// </summary>
        private static Control BuildFooter()
        {
            // Both totals arrive as ready-made strings (InternalCostLabel and SellTotalLabel), so
            // the view does no money formatting itself.
            var internalTotal = BoundText("InternalCostLabel");
            internalTotal.FontSize = 20;
            internalTotal.Foreground = new ImmutableSolidColorBrush(0xFFF6F1E7);

            var internalColumn = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2,
                Children =
                {
                    new TextBlock
                    {
                        Text = "TOTAL INTERNAL COSTS",
                        FontSize = 11,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = new ImmutableSolidColorBrush(0xFFA39886),
                        LetterSpacing = 1.1
                    },
                    internalTotal,
                    new TextBlock
                    {
                        Text = "Internal Visibility Only",
                        FontSize = 12,
                        Foreground = new ImmutableSolidColorBrush(0xFF7A7164)
                    }
                }
            };

            var quoteTotal = BoundText("SellTotalLabel");
            quoteTotal.FontSize = 32;
            quoteTotal.FontWeight = FontWeight.SemiBold;
            quoteTotal.Foreground = new ImmutableSolidColorBrush(0xFFB7E2C8);
            quoteTotal.HorizontalAlignment = HorizontalAlignment.Right;

            var totalColumn = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2,
                Children =
                {
                    new TextBlock
                    {
                        Text = "QUOTE TOTAL",
                        FontSize = 11,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = new ImmutableSolidColorBrush(0xFFC8B48A),
                        LetterSpacing = 1.1,
                        HorizontalAlignment = HorizontalAlignment.Right
                    },
                    quoteTotal,
                    new TextBlock
                    {
                        Text = "What the customer pays",
                        FontSize = 12,
                        Foreground = FooterNoteBrush,
                        HorizontalAlignment = HorizontalAlignment.Right
                    },
                    new TextBlock
                    {
                        Text = "Plus applicable taxes.",
                        FontSize = 12,
                        Foreground = FooterNoteBrush,
                        HorizontalAlignment = HorizontalAlignment.Right
                    }
                }
            };
            Grid.SetColumn(totalColumn, 1);

            var footer = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF1C1915),
                Padding = new Thickness(28, 16, 28, 16),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children = { internalColumn, totalColumn }
                }
            };
            // Row 2 is Auto, so the footer keeps its natural height at the bottom of the page.
            Grid.SetRow(footer, 2);
            return footer;
        }

        /// <summary>
        /// Builds one card per QuotePartCard item; the bindings inside resolve against that card,
        /// not against the editor's view model.
        /// </summary>
        private static IDataTemplate QuotePartCardTemplate()
        {
            return new FuncDataTemplate<QuotePartCard>((_, _) =>
            {
                // The title wraps within the fixed card width.
                var title = BoundText("Title");
                title.Margin = new Thickness(14, 10, 14, 0);
                title.FontWeight = FontWeight.SemiBold;
                title.TextWrapping = TextWrapping.Wrap;
                title.TextTrimming = TextTrimming.CharacterEllipsis;

                var summary = BoundText("PriceLabel");
                summary.Margin = new Thickness(14, 0, 14, 0);
                summary.FontSize = 11;
                // A comma-separated list of font families tried in order, ending with the generic
                // monospace family.
                summary.FontFamily = new FontFamily("Cascadia Code,Consolas,Menlo,monospace");
                summary.TextTrimming = TextTrimming.CharacterEllipsis;

                // Copies the price line's margin, size and font so both summary lines look alike.
                // It is shown only while HasNre is true.
                var nre = BoundText("NreLabel");
                nre.Margin = summary.Margin;
                nre.FontSize = summary.FontSize;
                nre.FontFamily = summary.FontFamily;
                nre.TextTrimming = TextTrimming.CharacterEllipsis;
                nre.Bind(Visual.IsVisibleProperty, new Binding("HasNre"));

                var actions = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Margin = new Thickness(14, 0, 14, 10),
                    Children =
                    {
                        CommandButton("Edit", "EditCommand", "quiet", "dense"),
                        CommandButton("Delete", "RemoveCommand", "quiet", "dense", "danger")
                    }
                };
                // Edit and Delete hide together when the card's CanMutate is false.
                actions.Bind(Visual.IsVisibleProperty, new Binding("CanMutate"));

                // The fixed width makes every card the same size in the wrap panel. The brushes
                // are parsed inside the factory, so each new card parses them again.
                return new Border
                {
                    Width = 240,
                    Background = Brush.Parse("#FEF9EF"),
                    BorderBrush = Brush.Parse("#F5DFB8"),
                    BorderThickness = new Thickness(1),
                    Child = new StackPanel { Spacing = 6, Children = { title, summary, nre, actions } }
                };
            });
        }

        private static IDataTemplate MaterialTemplate()
        {
            return new FuncDataTemplate<Material>((_, _) =>
            {
                var name = BoundText("Grade");
                name.FontWeight = FontWeight.SemiBold;
                name.VerticalAlignment = VerticalAlignment.Center;

                return new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children = { name }
                };
            });
        }

        /// <summary>
        /// Each draft step row gets its content from BuildProcessRow, called once per item.
        /// </summary>
        private static IDataTemplate DraftStepRowTemplate()
        {
            return new FuncDataTemplate<DraftStepRow>((_, _) => BuildProcessRow());
        }

        /// <summary>
        /// Basis choices display their Label in both pickers that use CostBases.
        /// </summary>
        private static IDataTemplate BasisChoiceTemplate()
        {
            return new FuncDataTemplate<BasisChoice>((_, _) => BoundText("Label"));
        }

        /// <summary>
        /// Adds the field style class to a fixed caption, so its look comes from the styles that
        /// match that class.
        /// </summary>
        private static TextBlock FieldLabel(string text)
        {
            var label = new TextBlock { Text = text };
            label.Classes.Add("field");
            return label;
        }

        /// <summary>
        /// Creates a text block whose Text follows the given path on the current data context. It
        /// is used for every value that can change.
        /// </summary>
        private static TextBlock BoundText(string path)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding(path));
            return text;
        }

        /// <summary>
        /// Adds the style classes in the order given; for example, a card's Delete button gets
        /// quiet, dense and danger. The Command is bound by path rather than set directly.
        /// </summary>
        private static Button CommandButton(string content, string commandPath, params string[] classes)
        {
            var button = new Button { Content = content };
            button.Classes.AddRange(classes);
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            return button;
        }

        /// <summary>
        /// Items and selection are bound separately. SelectedItem binds two-way by default, so the
        /// user's choice is written back to the selected path.
        /// </summary>
        private static ComboBox Picker(string itemsPath, string selectedPath)
        {
            var picker = new ComboBox();
            picker.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
            picker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
            return picker;
        }

        /// <summary>
        /// Giving Width and MinWidth the same value keeps the picker at one size whatever text is
        /// selected.
        /// </summary>
        private static ComboBox DatePartPicker(string itemsPath, string selectedPath, double width)
        {
            var picker = Picker(itemsPath, selectedPath);
            picker.Width = width;
            picker.MinWidth = width;
            picker.HorizontalAlignment = HorizontalAlignment.Left;
            return picker;
        }

        /// <summary>
        /// The caller supplies the range, step, display format and width. Value is bound to the
        /// given path, so every numeric field in the editor is built the same way.
        /// </summary>
        private static NumericUpDown NumberInput(string valuePath, decimal minimum, decimal maximum, decimal increment, string format, double width)
        {
            var input = new NumericUpDown
            {
                Minimum = minimum,
                Maximum = maximum,
                Increment = increment,
                FormatString = format,
                Width = width
            };
            input.Bind(NumericUpDown.ValueProperty, new Binding(valuePath));
            return input;
        }

        /// <summary>
        /// A multi-line notes box: AcceptsReturn makes Enter insert a new line, and the text wraps
        /// inside the box.
        /// </summary>
        private static TextBox NotesBox(string textPath, string placeholder)
        {
            var notes = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                PlaceholderText = placeholder
            };
            notes.Classes.Add("notes");
            notes.Bind(TextBox.TextProperty, new Binding(textPath));
            return notes;
        }
    }
}
