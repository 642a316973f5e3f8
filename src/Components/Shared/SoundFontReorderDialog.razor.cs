/*
 * Shows a dialog listing sound fonts in a working copy sorted by their Index, lets the user
 * reorder that copy with arrow buttons or a pointer drag, and on Apply sends the ordered names to
 * the profile state service. Rendering is built by hand through RenderTreeBuilder, and every
 * handler only mutates fields that the next render reads back. A drag runs in three steps:
 * pointer-down on a row's handle records the start row, pointer-enter on rows tracks the hovered
 * row, and pointer-up performs the move and clears the state. JavaScript helpers under bratetoDrag
 * handle cursors and pointer capture around those steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalmeVan.FocusNet.Models;
using ZalmeVan.MauiConfigurator.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace ZalmeVan.MauiConfigurator.Components.Shared;

/// <summary>
/// Dialog that lets the user re-arrange the installed sound fonts by
/// drag-and-drop or with the ▲/▼ arrow buttons.
/// </summary>
public class SoundFontReorderDialog : ComponentBase
{
	/// <summary>
	/// SVG path markup passed as the Icon or StartIcon of the MudIcon, MudIconButton and MudButton
	/// components below.
	/// </summary>
	private const string SwapIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 17.01V10h-2v7.01h-3L15 21l4-3.99h-3zM9 3L5 6.99h3V14h2V6.99h3L9 3z\"/>";
	private const string DragIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 18c0 1.1-.9 2-2 2s-2-.9-2-2 .9-2 2-2 2 .9 2 2zm-2-8c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2zm0-6c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2zm6 4c1.1 0 2-.9 2-2s-.9-2-2-2-2 .9-2 2 .9 2 2 2zm0 2c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2zm0 6c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2z\"/>";
	private const string UpIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7.41 15.41 12 10.83l4.59 4.58L18 14l-6-6-6 6z\"/>";
	private const string DownIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M7.41 8.59 12 13.17l4.59-4.58L18 10l-6 6-6-6 1.41-1.41z\"/>";
	private const string ResetIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12.5 8c-2.65 0-5.05.99-6.9 2.6L2 7v9h9l-3.62-3.62c1.39-1.16 3.16-1.88 5.12-1.88 3.54 0 6.55 2.31 7.6 5.5l2.37-.78C21.08 11.03 17.15 8 12.5 8z\"/>";
	private const string SyncIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4V1L8 5l4 4V6c3.31 0 6 2.69 6 6 0 1.01-.25 1.97-.7 2.8l1.46 1.46C19.54 15.03 20 13.57 20 12c0-4.42-3.58-8-8-8zm0 14c-3.31 0-6-2.69-6-6 0-1.01.25-1.970.7-2.8L5.24 7.74C4.46 8.97 4 10.43 4 12c0 4.42 3.58 8 8 8v3l4-4-4-4v3z\"/>";
	private const string CheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>";

	[CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

	[Parameter] public List<SoundFont> SoundFonts { get; set; } = [];

	[Inject] private IJSRuntime JS { get; set; } = default!;
	[Inject] private ISnackbar Snackbar { get; set; } = default!;
	[Inject] private BratetoProfileStateService ProfileState { get; set; } = default!;

	/// <summary>
	/// Working copy that every move edits; SoundFonts itself is only read, by OnInitialized and
	/// Reset.
	/// </summary>
	private List<SoundFont> _items = [];
	/// <summary>
	/// While true, Apply, Reset, Cancel and the arrow buttons render disabled, and new drags are
	/// ignored.
	/// </summary>
	private bool _applying;
	private string _progressText = string.Empty;

	// --- Drag and drop state ---

	private Dictionary<int, ElementReference> _handleRefs = new();
	/// <summary>
	/// Set only while a drag is active; a null start makes OnRowPointerUp skip the move.
	/// </summary>
	private int? _dragStartIndex;
	/// <summary>
	/// Used only by GetRowStyle to highlight the row under the pointer.
	/// </summary>
	private int? _dragOverIndex;
	private bool _isDragging;
	private ElementReference _listContainerRef;
	private ElementReference _scrollContainerRef;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<MudBlazor.MudDialog>(0);
		builder.AddAttribute(1, "TitleContent", (RenderFragment)RenderTitle);
		builder.AddAttribute(2, "DialogContent", (RenderFragment)RenderContent);
		builder.AddAttribute(3, "DialogActions", (RenderFragment)RenderActions);
		builder.CloseComponent();
	}

	private void RenderTitle(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "style", "display:flex;align-items:center;gap:8px;");
		builder.OpenComponent<MudIcon>(2);
		builder.AddComponentParameter(3, "Icon", SwapIcon);
		builder.AddComponentParameter(4, "Size", Size.Small);
		builder.CloseComponent();
		builder.OpenComponent<MudText>(5);
		builder.AddComponentParameter(6, "Typo", Typo.h6);
		builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Re-order Sound Fonts")));
		builder.CloseComponent();
		builder.CloseElement();
	}

	private void RenderContent(RenderTreeBuilder builder)
	{
		builder.OpenComponent<MudText>(0);
		builder.AddComponentParameter(1, "Typo", Typo.body2);
		builder.AddComponentParameter(2, "Class", "mb-3");
		builder.AddComponentParameter(3, "Style", "color:var(--mud-palette-text-secondary);");
		builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(0,
			"Drag the handle or use the arrow buttons to arrange your sound fonts in the desired order, then press <strong>Apply</strong> to save the changes to the saber.")));
		builder.CloseComponent();

		builder.OpenComponent<MudPaper>(5);
		builder.AddComponentParameter(6, "Outlined", true);
		builder.AddComponentParameter(7, "Class", "pa-0");
		builder.AddComponentParameter(8, "Style", _isDragging ? "cursor:grabbing;" : null);
		builder.AddComponentParameter(9, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, OnContainerPointerUp));
		builder.AddComponentParameter(10, "ChildContent", (RenderFragment)RenderList);
		builder.CloseComponent();
	}

	private void RenderList(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "style", "max-height:400px;overflow-y:auto;");
		// The scroll container is handed to startDrag, and the inner list to applyGrabCursors
		// after the first render.
		builder.AddElementReferenceCapture(2, value => _scrollContainerRef = value);
		builder.OpenElement(3, "div");
		builder.AddElementReferenceCapture(4, value => _listContainerRef = value);

		// Each row reuses the same sequence numbers, so Blazor diffs rows by position; the copy
		// into index keeps each lambda bound to its own row rather than the final loop value.
		for (var i = 0; i < _items.Count; i++)
		{
			var index = i;
			var item = _items[index];

			builder.OpenElement(5, "div");
			// Odd rows get the dark theme class, giving alternating stripes.
			builder.AddAttribute(6, "class", "soundfont-item d-flex align-center px-3 py-1 " + (index % 2 == 0 ? "" : "mud-theme-dark") + " " + (_isDragging ? "is-dragging" : ""));
			builder.AddAttribute(7, "style", GetRowStyle(index));
			builder.AddAttribute(8, "onpointerenter", EventCallback.Factory.Create<PointerEventArgs>(this, () => OnRowPointerEnter(index)));
			builder.AddAttribute(9, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, () => OnRowPointerUp(index)));

			builder.OpenElement(10, "div");
			builder.AddAttribute(11, "class", "drag-handle");
			builder.AddAttribute(12, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, e => OnHandlePointerDown(e, index)));
			builder.AddElementReferenceCapture(13, value => _handleRefs[index] = value);
			builder.OpenComponent<MudIcon>(14);
			builder.AddComponentParameter(15, "Icon", DragIcon);
			builder.AddComponentParameter(16, "Size", Size.Small);
			builder.AddComponentParameter(17, "Title", "Drag to reorder");
			builder.CloseComponent();
			builder.CloseElement();

			builder.OpenComponent<MudText>(18);
			builder.AddComponentParameter(19, "Typo", Typo.body2);
			builder.AddComponentParameter(20, "Style", "width:28px;text-align:center;font-weight:600;color:var(--mud-palette-text-secondary);");
			builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(b => b.AddContent(0, index + 1)));
			builder.CloseComponent();

			builder.OpenComponent<MudText>(22);
			builder.AddComponentParameter(23, "Typo", Typo.body2);
			builder.AddComponentParameter(24, "Class", "ml-3 flex-grow-1");
			builder.AddComponentParameter(25, "Style", "white-space:nowrap;overflow:hidden;text-overflow:ellipsis;");
			builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(b => b.AddContent(0, item.Name)));
			builder.CloseComponent();

			builder.OpenComponent<MudIconButton>(27);
			builder.AddComponentParameter(28, "Icon", UpIcon);
			builder.AddComponentParameter(29, "Size", Size.Small);
			// The up and down buttons are disabled at the list ends, matching the guards in MoveUp
			// and MoveDown.
			builder.AddComponentParameter(30, "Disabled", index == 0 || _applying);
			builder.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveUp(index)));
			builder.AddComponentParameter(32, "Title", "Move up");
			builder.CloseComponent();

			builder.OpenComponent<MudIconButton>(33);
			builder.AddComponentParameter(34, "Icon", DownIcon);
			builder.AddComponentParameter(35, "Size", Size.Small);
			builder.AddComponentParameter(36, "Disabled", index == _items.Count - 1 || _applying);
			builder.AddComponentParameter(37, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveDown(index)));
			builder.AddComponentParameter(38, "Title", "Move down");
			builder.CloseComponent();

			builder.CloseElement();
		}

		builder.CloseElement();
		builder.CloseElement();
	}

	private void RenderActions(RenderTreeBuilder builder)
	{
		// The progress caption appears only during Apply and after the first report has set
		// non-empty text.
		if (_applying && !string.IsNullOrEmpty(_progressText))
		{
			builder.OpenComponent<MudText>(0);
			builder.AddComponentParameter(1, "Typo", Typo.caption);
			builder.AddComponentParameter(2, "Class", "mr-2");
			builder.AddComponentParameter(3, "Style", "color:var(--mud-palette-text-secondary);");
			builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(b => b.AddContent(0, _progressText)));
			builder.CloseComponent();
		}

		builder.OpenComponent<MudButton>(5);
		builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
		builder.AddComponentParameter(7, "Variant", Variant.Text);
		builder.AddComponentParameter(8, "Size", Size.Small);
		builder.AddComponentParameter(9, "Disabled", _applying);
		builder.AddComponentParameter(10, "StartIcon", ResetIcon);
		builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Reset")));
		builder.CloseComponent();

		builder.OpenComponent<MudSpacer>(12);
		builder.CloseComponent();

		builder.OpenComponent<MudButton>(13);
		builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
		builder.AddComponentParameter(15, "Variant", Variant.Text);
		builder.AddComponentParameter(16, "Size", Size.Small);
		builder.AddComponentParameter(17, "Disabled", _applying);
		builder.AddComponentParameter(18, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Cancel")));
		builder.CloseComponent();

		builder.OpenComponent<MudButton>(19);
		builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyAsync));
		builder.AddComponentParameter(21, "Variant", Variant.Filled);
		builder.AddComponentParameter(22, "Color", Color.Primary);
		builder.AddComponentParameter(23, "Size", Size.Small);
		builder.AddComponentParameter(24, "Disabled", _applying);
		builder.AddComponentParameter(25, "StartIcon", _applying ? SyncIcon : CheckIcon);
		builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(b => b.AddContent(0, _applying ? "Applying…" : "Apply")));
		builder.CloseComponent();
	}

	/// <summary>
	/// Element references are filled only once a render has run, so the list container can be
	/// handed to script only here, and only once.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (firstRender)
		{
			await JS.InvokeVoidAsync("bratetoDrag.applyGrabCursors", _listContainerRef);
		}
	}

	protected override void OnInitialized()
	{
		// ToList builds a new list, so moves never reorder the caller's SoundFonts list, although
		// the SoundFont objects are shared.
		_items = SoundFonts.OrderBy(f => f.Index).ToList();
		RebuildHandleRefs();
	}

	/// <summary>
	/// Pre-creates one empty entry per row, so the lookup in OnHandlePointerDown finds a key even
	/// before a capture fills it.
	/// </summary>
	private void RebuildHandleRefs()
	{
		_handleRefs = Enumerable.Range(0, _items.Count)
		.ToDictionary(i => i, _ => new ElementReference());
	}

	/// <summary>
	/// Swaps the row with the one above it; index 0 is a no-op. For [A,B,C], MoveUp(2) gives
	/// [A,C,B].
	/// </summary>
	private void MoveUp(int index)
	{
		if (index <= 0) return;
		(_items[index - 1], _items[index]) = (_items[index], _items[index - 1]);
	}

	/// <summary>
	/// Swaps the row with the one below it; the last index is a no-op.
	/// </summary>
	private void MoveDown(int index)
	{
		if (index >= _items.Count - 1) return;
		(_items[index], _items[index + 1]) = (_items[index + 1], _items[index]);
	}

	/// <summary>
	/// Start and over indices both begin at the pressed row, so GetRowStyle dims the source row
	/// rather than highlighting it.
	/// </summary>
	private async Task OnHandlePointerDown(PointerEventArgs e, int index)
	{
		if (_applying) return;
		_isDragging = true;
		_dragStartIndex = index;
		_dragOverIndex = index;

		// With no handle reference stored for the row, the drag state stays set but no script call
		// is made.
		if (!_handleRefs.TryGetValue(index, out var elRef)) return;

		// The script is asked to release capture on the handle first, so later pointerenter events
		// can reach the other rows before startDrag begins tracking from the pointer's client
		// position.
		await JS.InvokeVoidAsync("bratetoDrag.releaseCapture", elRef, e.PointerId);
		await JS.InvokeVoidAsync("bratetoDrag.startDrag", elRef, _scrollContainerRef, e.ClientX, e.ClientY);
	}

	private void OnRowPointerEnter(int index)
	{
		if (_isDragging)
		{
			_dragOverIndex = index;
		}
	}

	/// <summary>
	/// Moves by remove-then-insert at the drop row's index. Dragging row 0 onto row 2 of [A,B,C,D]
	/// gives [B,C,D] and then [B,C,A,D]. Dragging row 3 onto row 1 gives [A,B,C] and then
	/// [A,D,B,C]. Dropping on the start row changes nothing.
	/// </summary>
	private async Task OnRowPointerUp(int index)
	{
		if (_isDragging && _dragStartIndex.HasValue && _dragStartIndex.Value != index)
		{
			var item = _items[_dragStartIndex.Value];
			_items.RemoveAt(_dragStartIndex.Value);
			_items.Insert(index, item);
		}
		// The drag state is cleared and endDrag is called whether or not a move happened.
		_isDragging = false;
		_dragStartIndex = null;
		_dragOverIndex = null;
		await JS.InvokeVoidAsync("bratetoDrag.endDrag");
	}

	/// <summary>
	/// Release over the outer paper clears the drag without moving anything, which covers a pointer
	/// that is let go between or outside the rows.
	/// </summary>
	private async Task OnContainerPointerUp()
	{
		_isDragging = false;
		_dragStartIndex = null;
		_dragOverIndex = null;
		await JS.InvokeVoidAsync("bratetoDrag.endDrag");
	}

	/// <summary>
	/// While no drag is active, every row gets the base style. During a drag, the start row is
	/// dimmed, and that check runs first, so it wins when the start and over indices match; the
	/// hovered row gets a highlight with a primary-coloured bar along its top.
	/// </summary>
	private string GetRowStyle(int index)
	{
		var baseStyle = "border-bottom:1px solid var(--mud-palette-lines-default);min-height:44px;position:relative;transition:background-color .15s ease,opacity .15s ease;";
		if (!_isDragging) return baseStyle;
		if (index == _dragStartIndex)
			return baseStyle + "opacity:0.35;background-color:var(--mud-palette-background-grey);";
		if (index == _dragOverIndex)
			return baseStyle + "background-color:var(--mud-palette-primary-hover);box-shadow:0 -3px 0 0 var(--mud-palette-primary);";
		return baseStyle;
	}

	/// <summary>
	/// Discards every move by re-sorting the parameter list; the handle map is not rebuilt, because
	/// the row count stays the same.
	/// </summary>
	private void Reset() => _items = SoundFonts.OrderBy(f => f.Index).ToList();

	private void Cancel() => MudDialog?.Cancel();

	/// <summary>
	/// The dialog closes only when the service reports a change. A false result or an exception
	/// leaves the dialog open with the user's order intact, so Apply can be pressed again.
	/// </summary>
	private async Task ApplyAsync()
	{
		_applying = true;
		_progressText = "Preparing…";
		// Renders right away, so the buttons show as disabled with the Preparing text before the
		// first await.
		StateHasChanged();
		
		// Progress captures the synchronization context at construction, so its reports are posted
		// back through that context.
		var progress = new Progress<string>(text => {
			_progressText = text;
			// This callback may run off the dispatcher; hop back onto it to re-render.
			_ = InvokeAsync(StateHasChanged);
		});
		
		try
		{
			// Only names are sent, in display order; the Index values in _items are not changed
			// here.
			var orderedNames = _items.Select(f => f.Name).ToList();
			var changed = await ProfileState.ReorderSoundFontsAsync(orderedNames, progress);
			if (changed)
			{
				Snackbar.Add(
					"Sound fonts reordered successfully. Please restart the saber.",
					Severity.Success);
				MudDialog?.Close(DialogResult.Ok(true));
			}
			else
			{
				Snackbar.Add(
					"Failed to reorder sound fonts. Make sure the saber is connected.",
					Severity.Error);
			}
		}
		catch (Exception ex)
		{
			Snackbar.Add($"Error: {ex.Message}", Severity.Error);
		}
		finally
		{
			// Runs on success, failure and exception alike, re-enabling the controls and hiding
			// the progress caption.
			_applying = false;
			_progressText = string.Empty;
			StateHasChanged();
		}
	}
}
