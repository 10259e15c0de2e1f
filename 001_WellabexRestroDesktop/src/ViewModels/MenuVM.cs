/*
 * Keeps two things in step: the dish list with its category filter and search, and an edit form
 * for one dish with its sizes, add-ons, photo and recipe tabs. Each time the Hub reports a new
 * Menu, Fill rebuilds the rows and categories, and Show filters them. Load puts a dish into the
 * form and records a Snapshot string, and MayLeave compares against it before NewDish, Pick or
 * Close replace the form. Keep checks the fields, then saves the dish, then each changed recipe
 * tab, then the photo, and then reloads the menu and loads the dish again.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wellabex.Restro.Core;
using Wellabex.Restro.Desktop.Services;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>
/// The menu: every dish, one tap to put it off today and back on.
/// </summary>
internal sealed partial class MenuVM : ObservableObject
{
    /// <summary>
    /// The row whose Category is null is "All dishes". Any change here refreshes the rename box and
    /// runs Show again.
    /// </summary>
    [ObservableProperty] CategoryRow pickedCategory;
    public ObservableCollection<CategoryRow> Categories { get; } = new();
    public ObservableCollection<MenuCategory> CategoryChoices { get; } = new();          // for the dish
    [ObservableProperty] string search = "";
    public ObservableCollection<MenuRow> Rows { get; } = new();
    [ObservableProperty] string offWords = "";
    [ObservableProperty] string newCategory = "";
    [ObservableProperty] string categoryName = "";
    [ObservableProperty] string categorySaid = "";
    /// <summary>
    /// Every dish row in menu order, rebuilt on each Fill. Rows holds only the part of it that
    /// passes the category and the search.
    /// </summary>
    List<MenuRow> all = new();

    // The dish in the form
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(CanDelete))]
    bool open;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(CanDelete))]
    string dishId = "";
    [ObservableProperty] string dName = "";
    [ObservableProperty] string dPrice = "";
    [ObservableProperty] string dCategory = "";
    [ObservableProperty] string dVeg = "veg";
    [ObservableProperty] string dDesc = "";
    [ObservableProperty] bool dAvailable = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPhoto))] ImageSource photo;
    [ObservableProperty] string nameSaid = "";
    [ObservableProperty] string priceSaid = "";
    [ObservableProperty] string said = "";
    [ObservableProperty] bool saving;
    public ObservableCollection<PricedRow> Sizes { get; } = new();
    public ObservableCollection<PricedRow> Addons { get; } = new();
    /// <summary>
    /// The shrunk bytes of a newly chosen photo, uploaded as JPEG on save. Null means there is no
    /// new photo to send.
    /// </summary>
    byte[] picked;
    /// <summary>
    /// Set by RemovePhoto. Keep only asks the server to drop the photo when serverImage was not
    /// empty.
    /// </summary>
    bool dropPhoto;
    string serverImage = "";

    // The recipe: what one plate takes from Inventory. A size can have its
    // own — a half plate takes less — and with none the dish's is used.
    public bool HasPhoto => Photo != null || (serverImage.Length > 0 && !dropPhoto && picked == null);
    public ObservableCollection<RecipeTab> RecipeTabs { get; } = new();
    [ObservableProperty] RecipeTab recipeTab;
    public ObservableCollection<StockItem> StockItems { get; } = new();
    [ObservableProperty] StockItem ingredient;
    [ObservableProperty] string recipeHint = "";
    /// <summary>
    /// The recipe each tab held when the dish was loaded, keyed by size name, with "" for the
    /// dish-wide tab. Keep sends only the tabs that differ from it.
    /// </summary>
    Dictionary<string, List<RecipeLine>> before = new();
    bool filling;                                          // SyncTabs waits while Load fills the form

    /// <summary>
    /// The Snapshot taken at the last Load. Dirty and MayLeave treat the form as changed when a
    /// fresh Snapshot differs from it.
    /// </summary>
    string snapshot = "";

    /// <summary>Whether the signed-in user may change recipes.</summary>
    public bool CanStock => Hub.I.Me?.Can("stock") ?? false;

    /// <summary>
    /// The handler runs Fill on every Menu change in the Hub. Reloads started here, after a save or
    /// after a delete all reach the list this way.
    /// </summary>
    public MenuVM()
    {
        Hub.I.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Hub.Menu)) Fill();
        };
        // Adding or removing a size changes the tabs. SyncTabs returns early while Load is filling
        // the form.
        Sizes.CollectionChanged += (_, _) => SyncTabs();     // a new size gets a tab
        Fill();
    }

    public void Opened()
    {
        // Not awaited. The fresh menu reaches the screen through the Menu change handler in the
        // constructor.
        _ = Hub.I.LoadMenu();
        if (CanStock) _ = LoadStock();                       // the choices in the recipe
    }

    void Fill()
    {
        var d = Hub.I.Menu;
        if (d == null) return;
        // Category ids must be unique, because ToDictionary throws on a repeated key.
        var names = d.Categories.ToDictionary(c => c.Id, c => c.Name);
        var order = d.Categories.ToDictionary(c => c.Id, c => c.Order);
        // A dish whose category is not in the list sorts after every category (int.MaxValue) and
        // is labelled "No category". Example: with Starters at order 1 and Mains at order 2, a
        // dish in an unknown category comes after the Mains.
        all = d.Items.OrderBy(i => order.TryGetValue(i.Category, out var o) ? o : int.MaxValue)
            .ThenBy(i => i.Order)
            .Select(i => new MenuRow(i, names.TryGetValue(i.Category, out var n) ? n : "No category"))
            .ToList();

        var keep = PickedCategory?.Id;
        // The form's category is saved before its choice list is emptied and is put back
        // afterwards, so the refill does not change the dish being edited.
        var cat = DCategory;
        CategoryChoices.Clear();
        foreach (var c in d.Categories.OrderBy(c => c.Order)) CategoryChoices.Add(c);
        DCategory = cat;
        Categories.Clear();
        // The first row is always All, counting every dish.
        Categories.Add(new CategoryRow(null, d.Items.Count));
        foreach (var c in d.Categories.OrderBy(c => c.Order))
            Categories.Add(new CategoryRow(c, d.Items.Count(i => i.Category == c.Id)));
        // Selects the same category again by id. If it is gone, the All row is used. A null keep
        // becomes "", which also matches All.
        PickedCategory = Categories.FirstOrDefault(c => c.Id == (keep ?? "")) ?? Categories[0];
        Show();
    }

    /// <summary>
    /// A dish is listed when it is in the picked category (or All is picked) and, for a non-empty
    /// search, when OrderVM.Score gives its name more than zero. The off count covers all dishes,
    /// not only the listed ones: 40 dishes with 3 off gives "40 dishes · 3 off today".
    /// </summary>
    void Show()
    {
        var q = Search.Trim();
        var cat = PickedCategory?.Category?.Id;
        Rows.Clear();
        foreach (var r in all.Where(r => (cat == null || r.Dish.Category == cat)
            && (q.Length == 0 || OrderVM.Score(r.Name, q) > 0)))
        {
            // Highlights the row of the dish that is open in the form.
            r.On = r.Dish.Id == DishId && Open;
            Rows.Add(r);
        }
        var off = all.Count(r => !r.Available);
        OffWords = off == 0 ? $"{all.Count} dishes, all on" : $"{all.Count} dishes · {off} off today";
    }

    partial void OnPickedCategoryChanged(CategoryRow value)
    {
        // Fills the rename box with the picked category's name, or "" for All.
        CategoryName = value?.Category?.Name ?? "";
        CategorySaid = "";
        Show();
    }

    partial void OnSearchChanged(string value) => Show();

    [RelayCommand]
    async Task Toggle(MenuRow r)
    {
        var want = r.Available;                         // the switch already flipped
        try
        {
            await Hub.I.Api.SetAvailable(r.Dish.Id, want);
            r.Dish.Available = want;
            if (r.Dish.Id == DishId) DAvailable = want; // the edit in view agrees
            ShellVM.I.Say(want ? $"{r.Name} is back on the menu" : $"{r.Name} is off for today");
            Show();
        }
        catch (ApiException ex) { r.Available = !want; ShellVM.I.Say(ex.Message); }
    }

    [RelayCommand]
    Task Refresh() => Hub.I.LoadMenu();

    [RelayCommand]
    async Task AddCategory()
    {
        var n = NewCategory.Trim();
        // A name of fewer than two characters is refused before any call is made.
        if (n.Length < 2) { CategorySaid = "Give the category a name."; return; }
        try
        {
            var c = await Hub.I.Api.AddCategory(n);
            NewCategory = "";
            CategorySaid = "";
            await Hub.I.LoadMenu();
            // Moves the selection to the new category once it appears in the reloaded list.
            // Otherwise the selection stays where it was.
            PickedCategory = Categories.FirstOrDefault(x => x.Id == c.Id) ?? PickedCategory;
            ShellVM.I.Say($"{c.Name} added");
        }
        catch (ApiException ex) { CategorySaid = ex.Message; }
    }

    [RelayCommand]
    async Task RenameCategory()
    {
        var c = PickedCategory?.Category;
        if (c == null) return;
        var n = CategoryName.Trim();
        // An unchanged name makes no call.
        if (n == c.Name) return;
        if (n.Length < 2) { CategorySaid = "Give the category a name."; return; }
        try
        {
            await Hub.I.Api.RenameCategory(c.Id, n);
            CategorySaid = "";
            await Hub.I.LoadMenu();
            ShellVM.I.Say($"Now called {n}");
        }
        catch (ApiException ex) { CategorySaid = ex.Message; }
    }

    [RelayCommand]
    async Task DeleteCategory()
    {
        var c = PickedCategory?.Category;
        if (c == null) return;
        if (MessageBox.Show(
                $"Delete the category {c.Name}?",
                "Delete the category", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await Hub.I.Api.DeleteCategory(c.Id);
            // The selection moves to All before the reload, so the list stops filtering on the
            // deleted category.
            PickedCategory = Categories.FirstOrDefault();   // All
            await Hub.I.LoadMenu();
            ShellVM.I.Say($"{c.Name} deleted");
        }
        catch (ApiException ex) { CategorySaid = ex.Message; }
    }

    /// <summary>The whole panel — its fields and what is in the recipe.</summary>
    string Snapshot() =>
        $"{DName}|{DPrice}|{DCategory}|{DVeg}|{DDesc}|{DAvailable}|" +
        string.Join(";", Sizes.Select(s => $"{s.Name}={s.Price}")) + "|" +
        string.Join(";", Addons.Select(s => $"{s.Name}={s.Price}")) + "|" +
        (picked?.Length ?? 0) + "|" + dropPhoto + "|" +
        string.Join("/", RecipeTabs.Select(t => $"{t.Size}:" +
            string.Join(",", t.Rows.Select(r => $"{r.Stock}*{r.Qty}{r.Unit}"))));

    /// <summary>
    /// Reads each quantity with the invariant culture and rounds it to three places. Text that
    /// cannot be read counts as 0. Example: "0.25" gives 0.25, but "1,5" fails to parse and becomes
    /// 0.
    /// </summary>
    static List<RecipeLine> Lines(RecipeTab t) => t.Rows.Select(r => new RecipeLine
    {
        Stock = r.Stock,
        Name = r.Name,
        Qty = Math.Round(double.TryParse(r.Qty, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0, 3),
        Unit = r.Unit,
    }).ToList();

    /// <summary>Whether a tab is — or would become — what is already saved.</summary>
    static bool Same(List<RecipeLine> a, List<RecipeLine> b) =>
        a.Count == b.Count && a.Zip(b, (x, y) => x.Stock == y.Stock
            && Math.Abs(x.Qty - y.Qty) < 0.0005 && x.Unit == y.Unit).All(p => p);

    /// <summary>Asks before the form with unsaved changes is left. True when it may go.</summary>
    async Task<bool> MayLeave()
    {
        // With no form open, or an unchanged one, the form may go without asking.
        if (!Open || Snapshot() == snapshot) return true;
        // A save still running would load its dish over the next one, so the form waits for it.
        if (Saving) return false;
        var name = DName.Trim().Length > 0 ? DName.Trim() : "this dish";
        var answer = MessageBox.Show($"Save the changes to {name} first?", "Changes not saved",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel) return false;
        // No leaves without saving. Yes leaves only if Keep succeeds.
        return answer != MessageBoxResult.Yes || await Keep();
    }

    /// <summary>Whether there is something to keep.</summary>
    public bool Dirty => Open && Snapshot() != snapshot;

    [RelayCommand]
    public async Task NewDish()
    {
        if (!await MayLeave()) return;
        Load(null);
    }

    [RelayCommand]
    public async Task Pick(MenuRow r)
    {
        // Clicking the dish already open does nothing, so its unsaved changes are not asked about
        // again.
        if (r == null || Open && r.Dish.Id == DishId) return;
        if (!await MayLeave()) return;
        Load(r.Dish);
    }

    [RelayCommand]
    public async Task Close()
    {
        if (!await MayLeave()) return;
        // The form is hidden and no dish is selected. Show then clears the highlight.
        Open = false; DishId = "";
        Show();
    }

    /// <summary>Put a dish into the form — or an empty one ready for a new dish.</summary>
    void Load(Dish d)
    {
        // While this is set, SyncTabs does nothing. Sizes.Clear and Sizes.Add below would
        // otherwise run it while RecipeTabs still holds the previous dish's tabs.
        filling = true;
        DishId = d?.Id ?? "";
        DName = d?.Name ?? "";
        DPrice = d == null ? "" : Fmt.Qty(d.Price);
        // A new dish starts in the category picked in the list. With All picked, it starts with
        // "".
        DCategory = d?.Category ?? (PickedCategory?.Category?.Id ?? "");
        DVeg = d?.Veg ?? "veg";
        DDesc = d?.Desc ?? "";
        DAvailable = d?.Available ?? true;
        PriceSaid = NameSaid = Said = "";
        Sizes.Clear();
        // With no dish, an empty list is used, so a new dish starts with no sizes and no add-ons.
        foreach (var s in d?.Variants ?? new()) Sizes.Add(new PricedRow(s));
        Addons.Clear();
        foreach (var a in d?.Addons ?? new()) Addons.Add(new PricedRow(a));
        picked = null; dropPhoto = false;
        serverImage = d?.Image ?? "";
        Photo = Photos.Of(serverImage, 360);
        OnPropertyChanged(nameof(HasPhoto));
        // The same saved recipes are kept here for comparison, keyed like the tabs.
        before = new Dictionary<string, List<RecipeLine>> { [""] = d?.Recipe ?? new() };
        foreach (var r in d?.SizeRecipes ?? new()) before[r.Size] = r.Recipe;
        RecipeTabs.Clear();
        RecipeTabs.Add(Tab("", d?.Recipe ?? new()));
        // Only sizes that have a name get a tab. The tab for a size is matched to its recipe by
        // the trimmed name.
        foreach (var s in Sizes.Where(s => s.Name.Trim().Length > 0))
            RecipeTabs.Add(Tab(s.Name.Trim(), d?.SizeRecipes.FirstOrDefault(x => x.Size == s.Name.Trim())?.Recipe ?? new()));
        RecipeTab = RecipeTabs[0];
        Open = true;
        filling = false;
        // Runs once filling is off: it hooks SizeRenamed onto the new size rows and sets the hint.
        SyncTabs();
        // Taken last, so the freshly loaded form counts as unchanged.
        snapshot = Snapshot();
        Show();
    }

    RecipeTab Tab(string size, List<RecipeLine> lines)
    {
        var t = new RecipeTab(size);
        foreach (var l in lines)
        {
            var st = StockItems.FirstOrDefault(x => x.Id == l.Stock);
            // The name and unit come from the current stock item when one is found. Otherwise the
            // saved line's own values are used.
            t.Rows.Add(new IngredientRow(l.Stock, st?.Name ?? l.Name, st?.Unit ?? l.Unit, l.Qty, l.Unit));
        }
        return t;
    }

    /// <summary>One tab for each size that has a name. The dish-wide tab
    /// never goes. Safe to call as often as it likes.</summary>
    void SyncTabs()
    {
        if (!Open || filling) return;
        // Unhooking first means each size row is hooked exactly once, however often this runs.
        foreach (var p in Sizes) { p.PropertyChanged -= SizeRenamed; p.PropertyChanged += SizeRenamed; }
        var names = Sizes.Select(s => s.Name.Trim()).Where(n => n.Length > 0).Distinct().ToList();
        // Removes the tab of any size that no longer has that name, together with its rows.
        // Example: renaming "Half" to "Small" drops the Half tab and adds an empty Small tab.
        foreach (var t in RecipeTabs.Where(t => t.Size.Length > 0 && !names.Contains(t.Size)).ToList())
            RecipeTabs.Remove(t);
        // Distinct means two sizes with the same name share one tab.
        foreach (var n in names.Where(n => RecipeTabs.All(t => t.Size != n))) RecipeTabs.Add(new RecipeTab(n));
        // If the selected tab was removed, the first tab is selected, which is the dish-wide one.
        if (!RecipeTabs.Contains(RecipeTab)) RecipeTab = RecipeTabs.FirstOrDefault();
        Hint();
    }

    /// <summary>A size's name changed: the tabs follow.</summary>
    void SizeRenamed(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    { if (e.PropertyName == nameof(PricedRow.Name)) SyncTabs(); }

    /// <summary>
    /// The dish-wide tab gets one of two texts, depending on whether sizes exist. A size tab with
    /// no rows explains that it falls back to the dish's recipe.
    /// </summary>
    void Hint() => RecipeHint = RecipeTab switch
    {
        null => "",
        { Size: "" } when RecipeTabs.Count > 1 => "What one plate takes from Inventory. A size with no recipe of its own takes this one.",
        { Size: "" } => "What one plate takes from Inventory. Every settled bill takes it off the stock.",
        { Rows.Count: 0 } t => $"{t.Size} takes the dish's recipe. Add ingredients here for {t.Size}'s own (a half plate takes less).",
        { } t => $"What one {t.Size} takes.",
    };

    async Task LoadStock()
    {
        try
        {
            // If loading fails, the ingredient choices keep whatever they held before.
            var list = await Hub.I.Api.Stock();
            StockItems.Clear();
            foreach (var i in list.Items.OrderBy(i => i.Name)) StockItems.Add(i);
        }
        catch (ApiException) { }
    }

    [RelayCommand] void RemoveIngredient(IngredientRow r)
    { RecipeTab?.Rows.Remove(r); Hint(); }

    partial void OnRecipeTabChanged(RecipeTab value) => Hint();

    partial void OnIngredientChanged(StockItem value)
    {
        if (value == null || RecipeTab == null) return;
        // Picking an ingredient adds it once, with a quantity of 0 and a plate unit taken from
        // StockUnits.Plate. Picking it again adds nothing.
        if (RecipeTab.Rows.All(r => r.Stock != value.Id))
            RecipeTab.Rows.Add(new IngredientRow(value.Id, value.Name, value.Unit, 0,
                StockUnits.Plate(value.Unit)));
        Hint();
        // The picker is cleared on the dispatcher, after this change has finished, so the same
        // item can be chosen again.
        Application.Current?.Dispatcher.InvokeAsync(() => Ingredient = null);
    }

    [RelayCommand]
    void AddSize() => Sizes.Add(new PricedRow());

    [RelayCommand]
    void RemoveSize(PricedRow r) => Sizes.Remove(r);

    [RelayCommand]
    void AddAddon() => Addons.Add(new PricedRow());

    [RelayCommand]
    void RemoveAddon(PricedRow r) => Addons.Remove(r);

    [RelayCommand]
    void ChoosePhoto()
    {
        var dlg = new OpenFileDialog
        {
            Title = "A photo of the dish",
            Filter = "Photos|*.jpg;*.jpeg;*.png;*.webp;*.bmp|All files|*.*",
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Reading or shrinking the file can throw. The catch below turns that into a message
            // and leaves the earlier photo in place.
            picked = Photos.Shrink(dlg.FileName);
            dropPhoto = false;
            Photo = Photos.From(picked, 360);
            Said = "";
        }
        catch (Exception ex) { Said = "That photo could not be read: " + ex.Message; }
    }

    [RelayCommand]
    void RemovePhoto()
    {
        picked = null;
        // Nothing new is uploaded, and Keep asks the server to remove the photo only if the dish
        // had one.
        dropPhoto = true;
        Photo = null;
    }

    /// <summary>
    /// Strips a leading ₹ and any commas, then parses with the invariant culture and accepts values
    /// from 0 to 100000. Example: "₹1,250.50" gives 1250.5, while "-5" and "150000" are refused.
    /// </summary>
    static bool Money(string s, out double v)
    {
        v = 0;
        s = (s ?? "").Trim().TrimStart('₹').Replace(",", "");
        return double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v) && v >= 0 && v <= 100000;
    }

    [RelayCommand]
    public Task Save() => Keep();

    /// <summary>Save the form. True when there is nothing unsaved left —
    /// asked by <b>MayLeave</b> before the form is left.</summary>
    async Task<bool> Keep()
    {
        // Reports true when no form is open or a save is already running. MayLeave has already
        // refused to leave during a save.
        if (!Open || Saving) return true;
        Said = PriceSaid = NameSaid = "";
        var ok = true;
        if (DName.Trim().Length < 2) { NameSaid = "Enter the dish name."; ok = false; }
        if (!Money(DPrice, out var price)) { PriceSaid = "Enter the price."; ok = false; }
        foreach (var s in Sizes.Concat(Addons))
        {
            s.Said = "";
            // A size or add-on with a blank name is not checked, and it is left out of the saved
            // dish.
            if (s.Name.Trim().Length > 0 && !Money(s.Price, out _)) { s.Said = "Price?"; ok = false; }
        }
        // Every recipe quantity must be above zero. The tab of the last row that fails is the one
        // left showing.
        if (CanStock)                                       // what each plate takes
            foreach (var t in RecipeTabs)
                foreach (var r in t.Rows)
                {
                    r.Said = "";
                    if (!double.TryParse(r.Qty, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var q) || q <= 0)
                    { r.Said = "How much?"; ok = false; RecipeTab = t; }
                }
        if (!ok) { Said = "Put right what is marked."; return false; }
        Saving = true;
        try
        {
            // An empty id means a new dish, so SaveDish receives null for the id.
            var isNew = DishId.Length == 0;
            var dish = new Dish
            {
                Name = DName.Trim(),
                Price = price,
                Category = DCategory,
                Veg = DVeg,
                Desc = DDesc.Trim(),
                Available = DAvailable,
                Variants = Sizes.Where(s => s.Name.Trim().Length > 0)
                    .Select(s => new Priced { Name = s.Name.Trim(), Price = Money(s.Price, out var p) ? p : 0 }).ToList(),
                Addons = Addons.Where(s => s.Name.Trim().Length > 0)
                    .Select(s => new Priced { Name = s.Name.Trim(), Price = Money(s.Price, out var p) ? p : 0 }).ToList(),
            };
            var saved = await Hub.I.Api.SaveDish(isNew ? null : DishId, dish);
            // From here on, recipe and photo calls use the id the server returned.
            DishId = saved.Id;
            string note = null;
            if (CanStock)                                   // a size without one takes the dish's
                foreach (var t in RecipeTabs)
                {
                    var lines = Lines(t);
                    var had = before.TryGetValue(t.Size, out var b) ? b : new List<RecipeLine>();
                    // Lines are compared in order, so the same ingredients in a new order are sent
                    // again. Quantities within 0.0005 of each other count as equal.
                    if (Same(lines, had)) continue;         // and so nothing to send
                    // A failed recipe does not undo the dish. Only the last failure is kept in
                    // note, and the save still reports success.
                    try { saved = await Hub.I.Api.SaveRecipe(saved.Id, lines, t.Size.Length > 0 ? t.Size : null); }
                    catch (ApiException ex)
                    { note = $"Dish saved. The recipe{(t.Size.Length > 0 ? " of " + t.Size : "")} was not: {ex.Message}"; }
                }
            if (picked != null)
            {
                try { saved = await Hub.I.Api.PutDishPhoto(saved.Id, picked, "image/jpeg"); }
                catch (ApiException ex) { note = "Dish saved. The photo was not: " + ex.Message; }
            }
            else if (dropPhoto && serverImage.Length > 0)
            {
                try { saved = await Hub.I.Api.DropDishPhoto(saved.Id); }
                catch (ApiException ex) { note = "Dish saved. The photo was not taken off: " + ex.Message; }
            }
            // The dish is taken from the reloaded menu, or from the last reply if it is not there.
            // Load then resets the form, its photo state and the snapshot.
            await Hub.I.LoadMenu();
            var fresh = Hub.I.Menu?.Items.FirstOrDefault(x => x.Id == saved.Id) ?? saved;
            Load(fresh);
            if (note != null) Said = note;
            ShellVM.I.Say(note ?? (isNew ? $"{fresh.Name} added to the menu" : $"{fresh.Name} saved"));
            // True even when a recipe or the photo failed, because the dish itself is saved.
            return true;
        }
        catch (ApiException ex) { Said = ex.Message; return false; }
        finally { Saving = false; }
    }

    [RelayCommand]
    async Task Delete()
    {
        if (!CanDelete) return;
        var name = DName.Trim();
        if (MessageBox.Show($"Delete {name}? It goes from the menu and the QR menu. Past bills keep it.",
                "Delete the dish", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await Hub.I.Api.DeleteDish(DishId);
            // The form is closed before the reload, so the refilled list highlights nothing.
            Open = false; DishId = "";
            await Hub.I.LoadMenu();
            ShellVM.I.Say($"{name} deleted");
        }
        catch (ApiException ex) { Said = ex.Message; }
    }

    /// <summary>
    /// Only a dish that already has an id can be deleted.
    /// </summary>
    public bool CanDelete => Open && DishId.Length > 0;

    public string Title => Open ? (DishId.Length == 0 ? "New dish" : "Edit dish") : "";
}
