/*
 * Hosts a TextBox inside a custom-painted control that limits input to a character mask and draws
 * hint text behind the edit. Setting Mask parses it into one element per position and a display
 * string of placeholders. Each keystroke, paste, cut or Text assignment copies the current text
 * into the shared _output buffer, runs it through the insert, remove and shift routines, which
 * test each character against the element at its position, and writes the result back. Painting
 * composes a cached bitmap of background, gradient, prompt or remaining placeholders and turns it
 * into a brush that the inner edit uses for its background through WM_CTLCOLOREDIT. The inner box
 * reports focus and text changes to the host, which repaints, and keeps one snapshot of earlier
 * text for undo.
 */
using System;
using System.Security.Permissions;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Text;
using System.Collections;

namespace DeployLX.Licensing.Limits {
	/// <summary>
	/// Host control whose painted background is handed to the inner edit; the Reset and
	/// ShouldSerialize pairs below follow the WinForms designer naming convention for default
	/// values.
	/// </summary>
	[Serializable()]
	class PromptMaskedEdit : Control{

		/// <summary>
		/// The inner box is created and docked before Height is read, because its PreferredHeight
		/// sets the host height; the Resize hook from InitializeComponent then keeps the host the
		/// same size as the inner box.
		/// </summary>
		public PromptMaskedEdit(){
			this._textBox = new PromptMaskedEdit.MaskInnerTextBox(this);
			this._textBox.Dock = DockStyle.Fill;
			this.Height = this._textBox.PreferredHeight;
			this.InitializeComponent();

			this.Controls.Add(this._textBox);
			
			// ResizeRedraw forces a full repaint after a size change, when OnResize has dropped
			// the cached bitmap and brush.
			SetStyle(ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint, true);
			this.BackColor = SystemColors.Window;
		}
		
		/// <summary>
		/// Releases the cached background bitmap and the GDI pattern brush handle built from it in
		/// OnPaintBackground.
		/// </summary>
		protected override void Dispose(bool disposing) {
			base.Dispose(disposing);
			if(this._back != null)
				this._back.Dispose();
			LicenseSecurity.DeleteObject(this._backBrush);
		}

		public override Color BackColor{
			get{
				return base.BackColor;
			}
			set{
				// An empty color falls back to SystemColors.Window, which is also the value
				// ShouldSerializeBackColor treats as the default.
				if(value == Color.Empty)
					value = SystemColors.Window;
				base.BackColor = value;
			}
		}
		
		/// <summary>
		/// Restores the default host color and clears the inner box's explicit color.
		/// </summary>
		private void ResetBackColor() {
			this.BackColor = SystemColors.Window;
			this._textBox.BackColor = Color.Empty;
		}

		private bool ShouldSerializeBackColor() {
			return this.BackColor != SystemColors.Window;
		}

		public override Color ForeColor {
			get{
				return base.ForeColor;
			}
			// Unlike BackColor, the value is also pushed to the inner box, which draws the typed
			// text itself; ForeColor also feeds the default prompt and placeholder colors in
			// OnPaintBackground.
			set{
				if(value == Color.Empty)
					value = SystemColors.ControlText;
				base.ForeColor = value;
				this._textBox.ForeColor = value;
			}
		}
		
		private void ResetForeColor() {
			this.ForeColor = SystemColors.ControlText;
			this._textBox.ForeColor = Color.Empty;
		}

		private bool ShouldSerializeForeColor() {
			return this.ForeColor != SystemColors.ControlText;
		}

		[Description("The BackFadeColor value."), NotifyParentProperty(true), Category("Appearance")]
		public Color BackFadeColor {
			get{
				return this._backFadeColor;
			}
			set{
				// Transparent or empty turns the gradient off in OnPaintBackground.
				this._backFadeColor = value;
				this.OnMaskSettingChanged();
			}
		}

		private bool ShouldSerializeBackFadeColor() {
			return this._backFadeColor != Color.Empty;
		}

		private void ResetBackFadeColor() {
			this._backFadeColor = Color.Empty;
			this.OnMaskSettingChanged();
		}

		[Description("The BorderStyle value."), Category("Appearance"), NotifyParentProperty(true)]
		public BorderStyle Border {
			get{
				return this._textBox.BorderStyle;
			}
			set{
				// The border style lives on the inner box; OnPaintBackground reads it to offset
				// the prompt and placeholder text.
				this._textBox.BorderStyle = value;
				this.OnMaskSettingChanged();
			}
		}

		private bool ShouldSerializeBorder() {
			return this._textBox.BorderStyle != BorderStyle.Fixed3D;
		}

		private void ResetBorder() {
			this._textBox.BorderStyle = BorderStyle.Fixed3D;
			this.OnMaskSettingChanged();
		}

		protected override CreateParams CreateParams {
			[SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.UnmanagedCode)]
			get{
				CreateParams createParams = base.CreateParams;
				createParams.ClassName = null;
				return createParams;
			}
		}

		public override Font Font {
			get{
				return base.Font;
			}
			set{
				// Copied to the inner box so typed text and the placeholders, drawn with this
				// Font's HFONT, share metrics; the placeholder start comes from measuring the
				// typed text in this font.
				base.Font = value;
				this._textBox.Font = value;
			}
		}

		public override string Text{
			get{
				return this._textBox.Text;
			}
			set{
				if(value == null)
					value = string.Empty;
				// Without a mask the value goes straight through. With one, the whole value must
				// fit from position 0 under TryApplyText or ArgumentOutOfRangeException is thrown,
				// and Insert then fills skipped literals into _output. For mask "##-##", "1234"
				// becomes "12-34".
				if(this._mask == null || this._mask.Length == 0){
					this._textBox.Text = value;
				}
				else{
					this._output.Length = 0;
					this._output.Append(value);
					int lastPosition;
					if(!this.TryApplyText(this._output, value, 0, out lastPosition))
						throw new ArgumentOutOfRangeException("Text", value, null);
					this.Insert(this._output, value, 0);
					this._textBox.Text = this._output.ToString();
					// The caret goes to the end, the host repaints, and the undo snapshot is
					// dropped so undo cannot bring back text from before the assignment.
					this._textBox.SelectionLength = 0;
					this._textBox.SelectionStart = this._textBox.Text.Length;
					this.OnMaskSettingChanged();
					this._textBox.ClearSavedText();
				}
			}
		}

		[Category("Appearance")]
		public string Prompt {
			get{
				return this._prompt;
			}
			set{
				this._prompt = value;
				this.OnMaskSettingChanged();
			}
		}

		[Category("Appearance")]
		public Font PromptFont{
			get{
				// Falls back in order to the explicit font, the parent's font, the site's ambient
				// font, then this control's Font; ShouldSerializePromptFont counts only the
				// explicit one.
				Font font = this._promptFont;
				if(font != null)
					return font;
				if(this.Parent != null){
					font = this.Parent.Font;
					if(font != null)
						return font;
				}
				if(this.Site != null){
					AmbientProperties ambientService = this.Site.GetService(typeof(AmbientProperties)) as AmbientProperties;
					if((ambientService != null) && (ambientService.Font != null))
						return ambientService.Font;
				}
				return Font;
			}
			set{
				this._promptFont = value;
				this.OnMaskSettingChanged();
			}
		}

		private void ResetPromptFont() {
			this._promptFont = null;
			this.OnMaskSettingChanged();
		}

		private bool ShouldSerializePromptFont() {
			return this._promptFont != null;
		}

		[Description("The PromptColor value."), Category("Appearance")]
		public Color PromptColor {
			get{
				return this._promptColor;
			}
			set{
				this._promptColor = value;
				this.OnMaskSettingChanged();
			}
		}

		private bool ShouldSerializePromptColor() {
			return this._promptColor != Color.Empty;
		}

		private void ResetPromptColor() {
			this._promptColor = Color.Empty;
			this.OnMaskSettingChanged();
		}

		[Category("Appearance")]
		public string Mask {
			get{
				return this._mask;
			}
			set{
				// A blank or whitespace-only mask counts as no mask. When the mask is null or
				// UpdateMask rejects it, mask, parsed elements and display string are cleared
				// together, and the rest of the class tests _mask for null. _output is created
				// once and reused, with its capacity taken from the first parsed mask.
				if((value != null) && (value.Trim().Length == 0))
					value = null;
				this._mask = value;
				if((value != null) && this.UpdateMask(value)){
					if(this._output == null)
						this._output = new StringBuilder(this._parsedMask.Length);
				}
				else{
					this._parsedMask = null;
					this._displayMask = null;
					this._mask = null;
				}
				this.OnMaskSettingChanged();
			}
		}

		[Browsable(false)]
		public int MaskLength{
			get{
				// Returns int.MaxValue when no mask is parsed.
				if(this._parsedMask != null)
					return this._parsedMask.Length;
				return int.MaxValue;
			}
		}

		[NotifyParentProperty(true), Category("Appearance"), DefaultValue('X'), Description("The character to display to indicate a value is needed.")]
		public char DefaultPromptChar{
			get{
				return this._defaultPromptChar;
			}
			set{
				// Re-parses the mask so _displayMask picks up the new placeholder; an '&' inside
				// the mask still overrides it for the positions that follow.
				this._defaultPromptChar = value;
				if(this._mask != null)
					this.UpdateMask(this._mask);
				this.OnMaskSettingChanged();
			}
		}

		[Description("The MaskColor value."), Category("Appearance")]
		public Color MaskColor {
			get{
				return this._maskColor;
			}
			set{
				this._maskColor = value;
				this.OnMaskSettingChanged();
			}
		}

		private bool ShouldSerializeMaskColor() {
			return this._maskColor != Color.Empty;
		}

		private void ResetMaskColor() {
			this._maskColor = Color.Empty;
			this.OnMaskSettingChanged();
		}

		[Category("Behavior"), DefaultValue(false)]
		public bool HideMaskOnLeave{
			get{
				return this._hideMaskOnleave;
			}
			set{
				// When set, placeholders are painted only while the inner box has focus.
				this._hideMaskOnleave = value;
				this.OnMaskSettingChanged();
			}
		}

		[Browsable(false)]
		public int SelectionStart{
			get{
				return this._textBox.SelectionStart;
			}
			set{
				this._textBox.SelectionStart = value;
			}
		}

		private bool ShouldSerializeSelectionStart() {
			return false;
		}

		[Browsable(false)]
		public int SelectionLength{
			get{
				return this._textBox.SelectionLength;
			}
			set{
				this._textBox.SelectionLength = value;
			}
		}

		private bool ShouldSerializeSelectionLength() {
			return false;
		}

		[Browsable(false)]
		public string SelectedText{
			get{
				return this._textBox.SelectedText;
			}
			set{
				// With a mask, the value replaces the selection through the same checks as a
				// paste, and a refused value leaves the text unchanged without a beep. Both the
				// edit's own undo and the saved snapshot are cleared afterwards.
				if((this._mask == null) || (this._mask.Length == 0))
					this._textBox.SelectedText = value;
				else
					this._textBox.TryInsertText(value);
				this._textBox.ClearUndo();
				this._textBox.ClearSavedText();
			}
		}

		private bool ShouldSerializeSelectedText() {
			return false;
		}

		[Category("Behavior"), DefaultValue(false)]
		public bool ReadOnly {
			get{
				return this._textBox.ReadOnly;
			}
			set{
				this._textBox.ReadOnly = value;
				this.OnMaskSettingChanged();
			}
		}

		[Description("Indicates if space characters are always accepted as valid characters."), Category("Behavior"), DefaultValue(false)]
		public bool AllowSpace{
			get{
				return this._allowSpace;
			}
			set{
				this._allowSpace = value;
			}
		}

		[DefaultValue(true), Category("Behavior"), Description("Indicates if an audible alert should be played when an invalid operation is attempted.")]
		public bool BeepOnError{
			get{
				return this._beepOnError;
			}
			set{
				this._beepOnError = value;
			}
		}

		[Category("Behavior")]
		public char PasswordChar{
			get{
				return this._textBox.PasswordChar;
			}
			set{
				this._textBox.PasswordChar = value;
				this.OnMaskSettingChanged();
			}
		}

		private void ResetPasswordChar() {
			this._textBox.PasswordChar = '\0';
			this.OnMaskSettingChanged();
		}

		private bool ShouldSerializePasswordChar() {
			return this._textBox.PasswordChar != '\0';
		}

		[Category("Behavior"), DefaultValue(false)]
		public bool UseSystemPasswordChar{
			get{
				return this._textBox.UseSystemPasswordChar;
			}
			set{
				this._textBox.UseSystemPasswordChar = value;
			}
		}

		[DefaultValue(CharacterCasing.Normal), Category("Behavior")]
		public CharacterCasing TextCasing {
			get{
				return this._textBox.CharacterCasing;
			}
			set{
				this._textBox.CharacterCasing = value;
			}
		}

		[SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.UnmanagedCode)]
		protected override void WndProc(ref Message m) {
			// WM_SETFOCUS is answered by focusing the inner box. WM_CTLCOLOREDIT comes from the
			// inner edit; returning the pattern brush of the last composed bitmap, with a
			// transparent background mode on its DC, makes the edit draw over the host's gradient,
			// prompt and placeholders. Before the first paint the brush is zero and default
			// handling applies.
			switch(m.Msg){
			case WM_SETFOCUS:
				// Focus the inner textbox and just eat this message
	 			//
				this._textBox.Focus();
				m.Result = (IntPtr)1;
				break;
			case WM_CTLCOLOREDIT:
				if(this._backBrush != IntPtr.Zero) {
					LicenseSecurity.SelectObject(m.WParam, this._backBrush);
					LicenseSecurity.SetBkMode(m.WParam, TRANSPARENT);
					m.Result = this._backBrush;
				}
				else
					base.WndProc(ref m);
				break;
			default:
				base.WndProc(ref m);
				break;
			}
		}

		protected override void OnResize(EventArgs e){
			// The bitmap and brush match the old client size, so both are dropped; zeroing the
			// handle sends WM_CTLCOLOREDIT to default handling until the next paint rebuilds it.
			base.OnResize(e);
			if(this._back != null)
				this._back.Dispose();
			LicenseSecurity.DeleteObject(this._backBrush);
			this._backBrush = IntPtr.Zero;
			this._back = null;
		}

		protected override void OnGotFocus(EventArgs e) {
			this._textBox.Focus();
		}

		protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified) {
			// Height is pinned to the inner box's preferred height, so callers can only change
			// width and position.
			height = this._textBox.PreferredHeight;
			base.SetBoundsCore(x, y, width, height, specified);
		}

		public override string ToString() {
			return this._textBox.ToString();
		}

		protected override void OnPaintBackground(PaintEventArgs pevent) {
			// Composes everything onto the cached _back bitmap, then rebuilds _backBrush from it
			// and copies the bitmap to the screen. The prompt is drawn only when the text is empty
			// and the inner box lacks focus; otherwise placeholders need a mask, no PasswordChar,
			// fewer typed characters than mask characters, and either focus or HideMaskOnLeave
			// off.
			if((this.Width <= 0) || (this.Height <= 0))
				return;
			if(this._back == null)
				this._back = new Bitmap(this.Width, this.Height, PixelFormat.Format32bppArgb);
			// borderWidth moves only the prompt text: 0 for Fixed3D and None, 1 for FixedSingle,
			// so the prompt lands at (-1,1) or (0,2).
			int borderWidth = 0;
			if(this._textBox.BorderStyle == BorderStyle.Fixed3D)
				borderWidth = 0;
			else if(this._textBox.BorderStyle == BorderStyle.FixedSingle)
				borderWidth = 1;
			string s = this._textBox.Text;
			using(Graphics graphics = Graphics.FromImage(this._back)){
				PaintEventArgs e = new PaintEventArgs(graphics, this.ClientRectangle);
				base.OnPaintBackground(e);
			
				// The gradient runs from transparent to BackFadeColor at -90 degrees across the
				// client rectangle.
				if(this.BackFadeColor != Color.Transparent && this.BackFadeColor != Color.Empty){
					using(LinearGradientBrush brush = new LinearGradientBrush(this.ClientRectangle, Color.Transparent, this.BackFadeColor, -90f, true))
						graphics.FillRectangle(brush, this.ClientRectangle);
				}
				if(((this._prompt != null) && (this._prompt.Length > 0)) && ((s.Length == 0) && !this._textBox.Focused)){
					Color promptColor = this._promptColor;
					// Without PromptColor the prompt uses ForeColor at alpha 0x80, about half
					// opacity.
					if(promptColor == Color.Empty)
						promptColor = Color.FromArgb(0x80, this.ForeColor);
					using(Brush brush2 = new SolidBrush(promptColor))
						graphics.DrawString(this._prompt, this.PromptFont, brush2, borderWidth - 1, borderWidth + 1);
				}
				else{
					if((this._mask != null) && (this.PasswordChar == '\0')){
						if(this._textBox.Focused || !this._hideMaskOnleave){
							if(s.Length < this._mask.Length){
								// Placeholders are drawn through GDI with this Font's HFONT; the
								// width of the typed text, measured in the same font, decides
								// where they start.
								IntPtr hfont = this.Font.ToHfont();
								IntPtr hdc = graphics.GetHdc();
								if(((hfont != new IntPtr(-1)) && (hdc != new IntPtr(-1)))){
									// Text origin is 1,1 for Fixed3D, 2,2 for FixedSingle and 0,0
									// for None.
									int x = 1;
									int y = 1;
									switch(this.Border){
										case BorderStyle.FixedSingle:
											y++;
											x++;
											break;
										case BorderStyle.None:
											x = 0;
											y = 0;
											break;
									}			
									// Before GDI drawing, the DC is filled with a pattern brush
									// made from a copy of the bitmap as composed so far. The
									// 16-byte buffer is laid out as a RECT from (0,0) to
									// (Width,Height): the first eight bytes stay zero, with Width
									// at offset 8 and Height at offset 12.
									IntPtr hbitmap = this._back.GetHbitmap();
									IntPtr mask = LicenseSecurity.CreatePatternBrush(hbitmap);
									LicenseSecurity.DeleteObject(hbitmap);
									if(mask != new IntPtr(-1)){
										byte[] header = new byte[16];
										Array.Copy(BitConverter.GetBytes(this.Width), 0, header, 8, 4);
										Array.Copy(BitConverter.GetBytes(this.Height), 0, header, 12, 4);
										LicenseSecurity.FillRect(hdc, header, mask);
										LicenseSecurity.DeleteObject(mask);
									}
									Color maskColor = this._maskColor;
									// Without MaskColor, each channel is four parts BackColor to
									// one part ForeColor: black text on white gives (4*255+0)/5 =
									// 204 per channel, a light gray.
									if(maskColor == Color.Empty){
										Color backColor = this.BackColor;
										Color foreColor = this.ForeColor;
										maskColor = Color.FromArgb(((((backColor.R + backColor.R) + backColor.R) + backColor.R) + foreColor.R) / 5, ((((backColor.G + backColor.G) + backColor.G) + backColor.G) + foreColor.G) / 5, ((((backColor.B + backColor.B) + backColor.B) + backColor.B) + foreColor.B) / 5);
									}
									// GDI takes colors as 0x00BBGGRR, so blue goes in the high
									// byte.
									LicenseSecurity.SetTextColor(hdc, (maskColor.B << 16) | (maskColor.G << 8) | maskColor.R);
									LicenseSecurity.SelectObject(hdc, hfont);
									LicenseSecurity.SetBkMode(hdc, TRANSPARENT);
									
									byte[] buffer = new byte[8];
									// The SIZE buffer's first four bytes hold the width of the
									// typed text, and the rest of _displayMask starts there: with
									// typed "12" and display "XX-XX", "-XX" is drawn after the
									// width of "12".
									LicenseSecurity.GetTextExtentPoint32(hdc, s, s.Length, buffer);
									int width = BitConverter.ToInt32(buffer, 0);
									LicenseSecurity.TextOut(hdc, width + x, y, this._displayMask.Substring(s.Length), this._displayMask.Length - s.Length);
									LicenseSecurity.DeleteObject(hfont);
									graphics.ReleaseHdc(hdc);
								}
							}
						}
					}
				}
			}
			// The previous handle is passed to LicenseSecurity.DeleteObject before _backBrush is rebuilt
			// from the freshly composed bitmap. WM_CTLCOLOREDIT returns _backBrush, so the inner
			// edit follows the latest paint.
			if(this._backBrush != IntPtr.Zero)
				LicenseSecurity.DeleteObject(this._backBrush);
			IntPtr backBitmap = this._back.GetHbitmap();
			this._backBrush = LicenseSecurity.CreatePatternBrush(backBitmap);
			LicenseSecurity.DeleteObject(backBitmap);
			pevent.Graphics.DrawImage(this._back, 0, 0);
		}

		/// <summary>
		/// Inserts text at position in insert mode, pushing filled editable characters right.
		/// TryApplyText sets readPosition to the last slot the new text reaches; if a filled
		/// editable slot lies between the first editable at position and readPosition, everything
		/// up to the last filled one must move. Returns false, with readPosition at the failing or
		/// end position, when a moved character has no room or is refused. With mask "#####" and
		/// "123", inserting "9" at 1 moves '3' to 3 and '2' to 2, giving "1923".
		/// </summary>
		private bool InsertText(StringBuilder output, string text, int position, out int readPosition) {
			if(text == null)
				throw new ArgumentNullException("text");
			readPosition = position;
			if((position < 0) || (position >= this._parsedMask.Length))
				return false;
			if(text.Length == 0)
				return true;
			if(!this.TryApplyText(output, text, position, out readPosition))
				return false;
			int writePosition = this.FindNextEditable(output, position, true);
			bool mustShift = this.FindAssignedEditPositionInRange(output, writePosition, readPosition, true, MaskCharKind.Filled) != -1;
			int lastAssignedPosition = this.FindAssignedEditPositionInRange(output, 0, output.Length, false, MaskCharKind.Filled);
			if(mustShift){
				if (readPosition == (this._parsedMask.Length - 1)){
					readPosition = this._parsedMask.Length;
					return false;
				}
				// This first pass only checks that each moved character is accepted at its new
				// slot, so a failure leaves output untouched.
				int targetPosition = this.FindNextEditable(output, readPosition + 1, true);
				while (true){
					if (targetPosition == -1){
						readPosition = this._parsedMask.Length;
						return false;
					}
					if (output.Length > targetPosition){
						char ch = output[writePosition];
						if (!this.TryAcceptChar(ref ch, targetPosition)){
							readPosition = targetPosition;
							return false;
						}
					}
					if (writePosition == lastAssignedPosition)
						break;
					writePosition = this.FindNextEditable(output, writePosition + 1, true);
					targetPosition = this.FindNextEditable(output, targetPosition + 1, true);
				}
				// The second pass writes from the right end back to position, so each character is
				// copied before its old slot is overwritten; both indexes step to the previous
				// editable slot.
				for (; writePosition >= position; writePosition = this.FindAssignedEditPositionInRange(output, 0, writePosition - 1, false, MaskCharKind.Editable)){
					if (!this._parsedMask[writePosition].IsLiteral && (output.Length > writePosition))
						this.WriteCharAtPosition(output, output[writePosition], targetPosition);
					targetPosition = this.FindAssignedEditPositionInRange(output, 0, targetPosition - 1, false, MaskCharKind.Editable);
				}
			}
			this.Insert(output, text, position);
			return true;
		}

		/// <summary>
		/// Replaces the range position..endPosition with text; BaseInsertText passes the inclusive
		/// end of the selection. endPosition -1 means overtype: the text overwrites with no
		/// shifting. Empty text only removes the range. If the text ends before endPosition the
		/// rest of the range is removed and later characters pull left; if it runs past, characters
		/// after endPosition are pushed right to follow the new text. testPosition reports the last
		/// written or failing slot.
		/// </summary>
		private bool InsertText(StringBuilder output, string text, int position, int endPosition, out int testPosition) {
			if(output == null)
				throw new ArgumentNullException("output");
			if(text == null)
				throw new ArgumentNullException("text");
			if(endPosition == -1){
				if(!this.TryApplyText(output, text, position, out testPosition))
					return false;
				this.Insert(output, text, position);
				return true;
			}
			testPosition = position;
			if(endPosition > this._parsedMask.Length){
				testPosition = endPosition;
				return false;
			}
			if(position < 0 || position > endPosition)
				return false;
			if(text.Length == 0)
				return this.RemoveText(output, position, endPosition, out testPosition, false);
			if(!this.TryApplyText(output, text, position, out testPosition))
				return false;
			if(testPosition < endPosition){
				int failedPosition;
				if(!this.RemoveText(output, (testPosition + 1), endPosition, out failedPosition, false)){
					testPosition = failedPosition;
					return false;
				}
			}
			else if(testPosition > endPosition){
				int lastAssignedPosition = this.FindAssignedEditPositionInRange(output, 0, output.Length, false, MaskCharKind.Filled);
				int targetPosition = testPosition + 1;
				int sourcePosition = endPosition + 1;
				// As in the insert-mode overload, the first loop only validates the moved
				// characters and the second writes them right to left.
				while((lastAssignedPosition != -1) && (output.Length > sourcePosition)){
					sourcePosition = this.FindNextEditable(output, sourcePosition, true);
					targetPosition = this.FindNextEditable(output, targetPosition, true);
					if (targetPosition == -1)
						break;
					char ch = output[sourcePosition];
					if (!this.TryAcceptChar(ref ch, targetPosition)){
						testPosition = targetPosition;
						return false;
					}
					if(sourcePosition == lastAssignedPosition)
						break;
					sourcePosition++;
					targetPosition++;
				}
				while((lastAssignedPosition > -1) && (targetPosition > testPosition)){
					if(output.Length > sourcePosition)
						this.WriteCharAtPosition(output, output[sourcePosition], targetPosition);
					sourcePosition = this.FindAssignedEditPositionInRange(output, 0, sourcePosition - 1, false, MaskCharKind.Editable);
					targetPosition = this.FindAssignedEditPositionInRange(output, 0, targetPosition - 1, false, MaskCharKind.Editable);
				}
			}
			this.Insert(output, text, position);
			return true;
		}

		/// <summary>
		/// Deletes the editable range startPosition..endPosition and pulls later filled characters
		/// left into the freed slots, keeping literals in place. When the range holds no editable
		/// slot or starts at or after the last filled one, the text is cut and its tail rewritten
		/// through Insert. In the shifting case, nonEditOnly returns after the validation pass,
		/// before anything is written. With mask "#####" and "12345", removing 1..2 moves '4' and
		/// '5' to 1 and 2 and cuts to "145".
		/// </summary>
		private bool RemoveText(StringBuilder output, int startPosition, int endPosition, out int testPosition, bool nonEditOnly){
			if(output == null)
				throw new ArgumentNullException("output");
			testPosition = startPosition;
			if(endPosition > this._parsedMask.Length){
				testPosition = endPosition;
				return false;
			}
			if((startPosition < 0) || (startPosition > endPosition))
				return false;
			int lastAssignedPosition = this.FindAssignedEditPositionInRange(output, 0, output.Length, false, MaskCharKind.Filled);
			int targetPosition = this.FindAssignedEditPositionInRange(output, startPosition, endPosition, true, MaskCharKind.Editable);
			if((targetPosition == -1) || (targetPosition >= lastAssignedPosition)){
				if(output.Length > startPosition){
					output.Remove(startPosition, Math.Min(endPosition, (output.Length - startPosition)));
					this.Insert(output, output.ToString(startPosition, output.Length - startPosition), startPosition);
					testPosition = this.FindNextEditable(output, endPosition, true);
				}
				return true;
			}
			if(endPosition <= lastAssignedPosition){
				int writePosition = this.FindNextEditable(output, endPosition + 1, true);
				int firstWritePosition = writePosition;
				startPosition = targetPosition;
				while(writePosition != -1){
					if(output.Length > writePosition){
						char ch = output[writePosition];
						if (!this.TryAcceptChar(ref ch, targetPosition)){
							testPosition = targetPosition;
							return false;
						}
					}
					if(writePosition == lastAssignedPosition)
					  break;
					writePosition = this.FindNextEditable(output, writePosition + 1, true);
					targetPosition = this.FindNextEditable(output, targetPosition + 1, true);
				}
				if(nonEditOnly)
					return true;
				writePosition = firstWritePosition;
				targetPosition = startPosition;
				while((writePosition >= 0) && (output.Length > writePosition)){
					this.WriteCharAtPosition(output, output[writePosition], targetPosition);
					if(writePosition == lastAssignedPosition)
					  break;
					writePosition = this.FindNextEditable(output, writePosition + 1, true);
					targetPosition = this.FindNextEditable(output, targetPosition + 1, true);
				}
				// When the range ended before the last filled slot, the text is cut just after the
				// last moved character.
				if(endPosition != lastAssignedPosition)
					startPosition = targetPosition + 1;
				output.Length = Math.Min(lastAssignedPosition, startPosition);
				testPosition = output.Length;
			}
			// When the range reaches the last filled slot, nothing remains to its right and the
			// text is cut at the range start.
			if(startPosition <= endPosition)
				output.Length = Math.Min(output.Length, startPosition);
			return true;
		}

		/// <summary>
		/// Writes str from position, overwriting or appending. When a character is refused, the
		/// mask's literal characters up to the next editable slot are filled in and the character
		/// goes there; the repeat check applies the element's casing. With mask "##-##", inserting
		/// "123" at 0 gives "12-3".
		/// </summary>
		private void Insert(StringBuilder output, string str, int position){
			foreach(char ch in str){
				char accepted = ch;
				if(!this.TryAcceptChar(ref accepted, position)){
					int nextEditable = this.FindNextEditable(output, position, true);
					while(position < nextEditable){
						if(output.Length > position){
							output[position] = this._parsedMask[position++].Character;
						}
						else{
							output.Append(this._parsedMask[position++].Character);
						}
					}
					this.TryAcceptChar(ref accepted, position);
				}
				if(output.Length > position){
					output[position] = accepted;
				}
				else{
					output.Append(accepted);
				}
				position++;
			}
		}

		/// <summary>
		/// Overwrites inside the text; past its end, the gap is padded with the mask's literals and
		/// spaces for editable slots before appending. TryAcceptChar applies casing here, and the
		/// character is written whether or not it is accepted.
		/// </summary>
		private void WriteCharAtPosition(StringBuilder output, char ch, int position)
		{
			if(output.Length > position){
				this.TryAcceptChar(ref ch, position);
				output[position] = ch;
			}
			else{
				while(output.Length < position){
					if(this._parsedMask[output.Length].IsLiteral)
						output.Append(this._parsedMask[output.Length].Character);
					else
					   output.Append(' ');
				}
				this.TryAcceptChar(ref ch, position);
				output.Append(ch);
			}
		}

		/// <summary>
		/// Scans the inclusive range forward or backward and returns the first position of the
		/// given kind, or -1. Filled and Unfilled compare with output's length, or the inner box's
		/// text length when output is null. endPosition is clamped to the last mask index, and a -1
		/// bound returns -1 so results can be chained. With mask "##-##" and "12-3", a backward
		/// Filled scan over 0..4 skips 4 and returns 3.
		/// </summary>
		private int FindAssignedEditPositionInRange(StringBuilder output, int startPosition, int endPosition, bool forward, MaskCharKind kind) {
			if((startPosition == -1) || (endPosition == -1))
				return -1;
			if(endPosition >= this._parsedMask.Length)
				endPosition = this._parsedMask.Length - 1;
			if(startPosition > endPosition)
				return -1;
			int position = forward ? startPosition : endPosition;
			do{
				switch(kind){
					case MaskCharKind.Literal:
						if(this._parsedMask[position].IsLiteral)
							return position;
						break;
					case MaskCharKind.Editable:
						if(!this._parsedMask[position].IsLiteral)
							return position;
						break;
					case MaskCharKind.Unfilled:
						if(!this._parsedMask[position].IsLiteral){
							if((((output == null) ? this._textBox.Text.Length : output.Length)) <= position)
								return position;
						}
						break;
					case MaskCharKind.Filled:
						if(!this._parsedMask[position].IsLiteral){
							if(((output == null) ? this._textBox.Text.Length : output.Length) > position)
								return position;
						}
						break;
				}
				if(forward)
					position++;
				else
					position--;
			}
			while((position >= startPosition) && (position <= endPosition));
			return -1;
		}

		/// <summary>
		/// Returns the first editable slot from position to the mask end, or with forward false the
		/// last one in that range; -1 when there is none. output is not consulted for this kind.
		/// </summary>
		public int FindNextEditable(StringBuilder output, int position, bool forward){
			return this.FindAssignedEditPositionInRange(output, position, this._parsedMask.Length, forward, MaskCharKind.Editable);
		}

		/// <summary>
		/// Builds one MaskElement per mask position and a display string with the placeholder for
		/// each editable slot and the literal itself otherwise. '\\' makes the next character a
		/// literal; '&amp;' sets the placeholder for later positions and takes no position.
		/// Characters not recognised here or by GetCharValidator become literals. With the default
		/// 'X', "###-&amp;_##" gives six elements and display "XXX-__".
		/// </summary>
		private bool UpdateMask(string newMask) {
			if((newMask == null) || (newMask.Length == 0))
				return false;
			ArrayList list = new ArrayList();
			StringBuilder builder = new StringBuilder(newMask.Length);
			char defaultPromptChar = this._defaultPromptChar;
			for (int i = 0; i < newMask.Length; i++){
				char ch = newMask[i];
				bool appendPromptChar = true;
				switch(ch){
					case '\\':
						i++;
						if(i < newMask.Length){
							list.Add(new MaskElement(newMask[i], true, CharacterCasing.Normal));
							builder.Append(newMask[i]);
						}
						appendPromptChar = false;
						break;

					case '&':
						i++;
						if(i < newMask.Length)
							defaultPromptChar = newMask[i];
						appendPromptChar = false;
						break;
					// X and ? force upper case, x and * keep case, # takes digits, and . takes
					// digits or the signs - . +.
					case 'X':
						list.Add(new MaskElement(ch, false, CharacterCasing.Upper, PromptMaskedEdit.AnyLetterOrDigitDelegate));
						break;
					case 'x':
						list.Add(new MaskElement(ch, false, CharacterCasing.Normal, PromptMaskedEdit.AnyLetterOrDigitDelegate));
						break;
					case '?':
						list.Add(new MaskElement(ch, false, CharacterCasing.Upper, PromptMaskedEdit.AnyCharacterDelegate));
						break;
					case '*':
						list.Add(new MaskElement(ch, false, CharacterCasing.Normal, PromptMaskedEdit.AnyCharacterDelegate));
						break;
					case '#':
						list.Add(new MaskElement(ch, false, CharacterCasing.Normal, PromptMaskedEdit.AnyDigitDelegate));
						break;
					case '.':
						list.Add(new MaskElement(ch, false, CharacterCasing.Normal, PromptMaskedEdit.AnyDigitOrNumberCharacterDelegate));
						break;
					default:{
						// Other characters ask the virtual hook for a validator; an upper-case
						// mask character then forces upper case.
						CharValidator validator = this.GetCharValidator(ch, i);
						if(validator != null){
							list.Add(new MaskElement(ch, false, char.IsUpper(ch) ? CharacterCasing.Upper : CharacterCasing.Normal, validator));
						}
						else{
							list.Add(new MaskElement(ch, true, CharacterCasing.Normal));
							builder.Append(ch);
							appendPromptChar = false;
						}
						break;
					}
				}
				if(appendPromptChar)
					builder.Append(defaultPromptChar);
			}
			this._parsedMask = list.ToArray(typeof(MaskElement)) as MaskElement[];
			this._displayMask = builder.ToString();
			return true;
		}

		private static bool AnyLetterOrDigit(ref char c, CharacterCasing casing) {
			// Validators may rewrite c to apply casing, and the rewritten character is what gets
			// stored.
			if(!char.IsLetterOrDigit(c))
				return false;
			switch(casing){
				case CharacterCasing.Upper:
					c = char.ToUpper(c);
					break;
				case CharacterCasing.Lower:
					c = char.ToLower(c);
					break;
			}
			return true;
		}

		private static bool AnyCharacter(ref char c, CharacterCasing casing) {
			switch(casing){
				case CharacterCasing.Upper:
					c = char.ToUpper(c);
					break;
				case CharacterCasing.Lower:
					c = char.ToLower(c);
					break;
			}
			return true;
		}

		private static bool AnyDigit(ref char c, CharacterCasing casing) {
			return char.IsDigit(c);
		}

		private static bool AnyDigitOrNumberCharacter(ref char c, CharacterCasing casing) {
			if(char.IsDigit(c))
				return true;
			switch(c){
				case '-':
				case '.':
				case '+':
					return true;
			}
			return false;
		}

		protected bool TryAcceptChar(ref char c, int position) {
			// Literal slots accept only their own character, folding the input to the literal's
			// case, so literal 'A' accepts 'a' and stores 'A'. Editable slots accept a space when
			// AllowSpace is set; otherwise the validator decides, with an exact match as fallback.
			// Positions past the mask refuse everything.
			if(position >= this._parsedMask.Length)
				return false;
			MaskElement element = this._parsedMask[position];
			if(element.IsLiteral){
				if(char.IsUpper(element.Character)){
					char upper = char.ToUpper(c);
					if(upper == element.Character){
						c = upper;
						return true;
					}
				}
				else{
					char lower = char.ToLower(c);
					if(lower == element.Character){
						c = lower;
						return true;
					}
				}
				return false;
			}
			if(this._allowSpace && (c == ' '))
				return true;
			if(element.Validator != null)
				return element.Validator(ref c, element.Casing);
			return element.Character == c;
		}

		protected bool IsLiteralPosition(int position) {
			if(position >= this._parsedMask.Length)
				return false;
			return this._parsedMask[position].IsLiteral;
		}

		public bool TryApplyText(StringBuilder output, string input, int position, out int lastAssigned) {
			// Checks that input fits from position without writing to output. A character that
			// does not match a literal slot jumps to the next editable slot, where it must be
			// accepted. lastAssigned ends at the last slot used, or the failing one. With mask
			// "##-##", "1234" from 0 lands at 0, 1, 3, 4 and returns true with lastAssigned 4.
			// output only feeds FindNextEditable; when null a padded copy is built.
			lastAssigned = position;
			if(input != null && input.Length > 0){
				foreach (char c in input){
					if(lastAssigned >= this._parsedMask.Length)
						return false;

					char accepted = c;
					//ignore auto edit positions
					if(this.IsLiteralPosition(lastAssigned) && !this.TryAcceptChar(ref accepted, lastAssigned)){
						if (output == null){
							output = new StringBuilder(position);
							output.Append(' ', position);
							output.Append(input);
						}
						lastAssigned = this.FindNextEditable(output, lastAssigned, true);
						
						if(lastAssigned == -1){
							lastAssigned = _parsedMask.Length;
							return false;
						}
					}
					if(!this.TryAcceptChar(ref accepted, lastAssigned))
						return false;

					lastAssigned++;
				}
				// The loop leaves lastAssigned one past the last character, so it steps back once.
				lastAssigned--;
			}
			return true;
		}

		/// <summary>
		/// Hook for extra placeholder characters: c is the mask character and position its index in
		/// the raw mask string. Returning null, as here, makes the character a literal.
		/// </summary>
		internal virtual CharValidator GetCharValidator(char c, int position) {
			return null;
		}
		
		private void InitializeComponent(){
			this._textBox.Resize += new EventHandler(this._textBox_Resize);
		}

		private void _textBox_Resize(object sender, EventArgs e){
			// Keeps the host the size of the inner box and repaints both.
			this.Size = this._textBox.Size;
			OnMaskSettingChanged();
		}

		private void OnMaskSettingChanged(){
			// Invalidates host and inner box together, because the inner box paints with the brush
			// the host builds.
			this.Invalidate();
			this._textBox.Invalidate();
		}

		/// <summary>
		/// Win32 message IDs and the GDI background mode used by WndProc and painting.
		/// </summary>
		private const int WM_SETFOCUS = 0x0007;
		private const int WM_CTLCOLOREDIT = 0x0133;
		private const int TRANSPARENT = 1;

		/// <summary>
		/// _back is the composed background and _backBrush a GDI pattern brush made from it for the
		/// inner edit; both are rebuilt on paint and dropped on resize.
		/// </summary>
		private System.Drawing.Bitmap _back;
		private IntPtr _backBrush;
		/// <summary>
		/// Shared scratch buffer: every edit clears it, loads the current text, transforms it and
		/// copies the result back, so it carries nothing between edits.
		/// </summary>
		private StringBuilder _output;
		private MaskInnerTextBox _textBox;
		private System.Drawing.Color _backFadeColor;
		private string _prompt;
		private System.Drawing.Font _promptFont;
		private System.Drawing.Color _promptColor;
		private string _mask;
		private string _displayMask;
		private char _defaultPromptChar = 'X';
		/// <summary>
		/// One element per mask position, parallel to _displayMask; both are null together with
		/// _mask when no mask is set.
		/// </summary>
		private MaskElement[] _parsedMask;
		private System.Drawing.Color _maskColor;
		private bool _hideMaskOnleave;
		private bool _allowSpace;
		private bool _beepOnError = true;

		/// <summary>
		/// Delegates created once and shared by every parsed mask.
		/// </summary>
		private static CharValidator AnyLetterOrDigitDelegate = new CharValidator(PromptMaskedEdit.AnyLetterOrDigit);
		private static CharValidator AnyCharacterDelegate = new CharValidator(PromptMaskedEdit.AnyCharacter);
		private static CharValidator AnyDigitDelegate = new CharValidator(PromptMaskedEdit.AnyDigit);
		private static CharValidator AnyDigitOrNumberCharacterDelegate = new CharValidator(PromptMaskedEdit.AnyDigitOrNumberCharacter);

		/// <summary>
		/// Literal elements carry no validator; editable ones carry the validator and the casing it
		/// applies.
		/// </summary>
		private struct MaskElement {
			public MaskElement(char character, bool isLiteral, CharacterCasing casing) {
				this.Character = character;
				this.IsLiteral = isLiteral;
				this.Casing = casing;
				this.Validator = null;
			}

			public MaskElement(char character, bool isLiteral, CharacterCasing casing, CharValidator validator) : this(character, isLiteral, casing) {
				this.Validator = validator;
			}

			public char Character;
			public bool IsLiteral;
			public CharacterCasing Casing;
			public CharValidator Validator;
		}

		/// <summary>
		/// Edit that routes typing, deletion and clipboard commands through its owner's mask
		/// routines when a mask is set, and lets them through unchanged when not.
		/// </summary>
		private sealed class MaskInnerTextBox : TextBox {
			private const int EM_SCROLLCARET = 0x00B7;
			private const int EM_LIMITTEXT = 0x00C5;
			private const int EM_UNDO = 0x00C7;
			private const int WM_CUT = 0x0300;
			private const int WM_COPY = 0x0301;
			private const int WM_PASTE = 0x0302;
			private const int WM_CLEAR = 0x0303;
			private const int WM_UNDO = 0x0304;

			/// <summary>
			/// While false, the next KeyPress is skipped once; OnKeyDown clears it for Return,
			/// Escape and Ctrl+letter shortcuts so their characters never reach the mask.
			/// </summary>
			private bool _autoEdit = true;
			private PromptMaskedEdit _owner;
			/// <summary>
			/// Picks how the next edit is written: through SelectTextBoxText, which first saves the
			/// old text for undo, or straight into base.Text. Switching between typing and deleting
			/// saves a snapshot, so a run of edits of one kind undoes as one step.
			/// </summary>
			private bool _newPostProcessingCode = true;
			private bool _overType;
			private int _selectionStart;
			private string _undoText;
			private int _undoSelectionStart;
			private int _undoSelectionLength;

			public MaskInnerTextBox(PromptMaskedEdit owner) {
				this._owner = owner;
			}

			/// <summary>
			/// Types c at position: with a selection it replaces it, in overtype it overwrites,
			/// otherwise it inserts and shifts. When the caret ends on the last character, the
			/// following literals are appended so the caret skips them. With mask "##-##" and text
			/// "1", typing '2' at 1 gives "12-" and _selectionStart 3. Positions past the mask
			/// return false.
			/// </summary>
			private bool BaseInsertText(char c, int position, int length, bool overtype) {
				this._selectionStart = position;
				if(position < this._owner._parsedMask.Length){
					this._owner._output.Length = 0;
					this._owner._output.Append(this.Text);
					if(length > 0){
						int endPosition = (position + length) - 1;
						if(!this._owner.InsertText(this._owner._output, c.ToString(), position, endPosition, out this._selectionStart))
							return false;
					}
					else if(overtype){
						if(!this._owner.InsertText(this._owner._output, c.ToString(), position, -1, out this._selectionStart))
							return false;
					}
					else if(!this._owner.InsertText(this._owner._output, c.ToString(), position, out this._selectionStart))
						return false;
					if(this._selectionStart+ 1 == this._owner._output.Length){
						this._selectionStart++;
						while((this._selectionStart < this._owner._parsedMask.Length) && (this._owner._parsedMask[this._selectionStart].IsLiteral)){
							this._owner._output.Append(this._owner._parsedMask[this._selectionStart++].Character);
						}
					}
					if(this._newPostProcessingCode)
						base.Text = this._owner._output.ToString();
					else
						this.SelectTextBoxText(this._owner._output.ToString(), false);
					this._newPostProcessingCode = true;
					return true;
				}
				return false;
			}

			/// <summary>
			/// Deletes the selection, or one slot for Back or Delete with no selection; Back
			/// targets the nearest editable slot before the caret, skipping literals. The caret
			/// then moves to the next editable slot. With mask "##-##", text "12-3" and caret 3,
			/// Back targets 1, '3' moves left, and the result is "13" with the caret at 1.
			/// </summary>
			private bool BaseRemoveText(Keys key, int position, int length, bool ignoreAutoEdit) {
				this._selectionStart = position;
				this._owner._output.Length = 0;
				this._owner._output.Append(this.Text);
				int testPosition;
				if(length == 0)
				{ // remove back or del
					if(key == Keys.Back){
						if(position == 0)
							return true; // do nothing
						testPosition = this._owner.FindAssignedEditPositionInRange(this._owner._output, 0, position - 1, false, MaskCharKind.Editable);
						// No editable slot before the caret: the range becomes 0 up to the caret.
						if(testPosition == -1){
							length += position + 1;
							position = 0;
						}
						else {
							position = testPosition;
							// At slot 0 the range becomes 0..1.
							if (position == 0)
								length = 2;
						}
					}
					else
					{
						// Delete at the very end of the mask does nothing.
						if(position + length == this._owner._parsedMask.Length)
							return true; //do nothing
					}
				}	
				int endPosition = (length > 0) ? ((position + length) - 1) : position;
				if(this._owner.RemoveText(this._owner._output, position, endPosition, out testPosition, false)){
					if(this._owner._output.ToString() != this.Text){
						if(this._newPostProcessingCode || ignoreAutoEdit){
							this.SelectTextBoxText(this._owner._output.ToString(), false);
							this._newPostProcessingCode = false;
						}
						else
							base.Text = this._owner._output.ToString(); 
						this._selectionStart = position;
					}
					else if(length > 0){
						this._selectionStart = testPosition;
					}
					else if(key == Keys.Delete){
						this._selectionStart = this._owner.FindNextEditable(this._owner._output, position, true);
					}
					else if(key == Keys.Back){
						this._selectionStart = this._owner.FindAssignedEditPositionInRange(this._owner._output, 0, position, false, MaskCharKind.Editable);
					}
					if(this._selectionStart == -1)
						this._selectionStart = this._owner.FindNextEditable(this._owner._output, position, true);
				}
				else
					return false;
				if(this._selectionStart != -1){
					int newSelection = this._owner.FindNextEditable(this._owner._output, this._selectionStart, true);
					if(newSelection == -1)
						this.Select(this._selectionStart, 0);
					else
						this.Select(newSelection, 0);
				}
				this._owner.OnMaskSettingChanged();
				return true;
			}

			/// <summary>
			/// Replaces the selection with trimmed text, as for paste or SelectedText; empty text
			/// deletes the selection instead. The caret then moves to the next editable slot after
			/// the inserted text. The finally block resets _newPostProcessingCode even when the
			/// edit fails or throws.
			/// </summary>
			internal bool TryInsertText(string text) {
				int position = this.SelectionStart;
				int length = this.SelectionLength;
				try{
					if(text != null)
						text = text.Trim();
					int endPosition;
					if((text == null) || (text.Length == 0)){
						if(!this.BaseRemoveText(Keys.Delete, position, length, true))
							return false;
					}
					else {
						this._owner._output.Length = 0;
						this._owner._output.Append(this.Text);
						if(!this._owner.InsertText(this._owner._output, text, position, position + length, out endPosition))
							return false;
						this.SelectTextBoxText(this._owner._output.ToString(), false);
						base.Text = this._owner._output.ToString();
						this.SelectionStart = Math.Max(0, this._owner.FindNextEditable(this._owner._output, endPosition + 1, true));
						this.SelectionLength = 0;
					}
					this._owner.OnMaskSettingChanged();
				}
				finally{
					this._newPostProcessingCode = true; // insert always uses new postprocessing code
				}
				return true;
			}

			/// <summary>
			/// Handles keys that yield no KeyPress character: Insert toggles overtype, Ctrl+H
			/// counts as Back, and Delete and Back are applied here and suppressed so the edit
			/// never sees them. Shift+Delete acts as Back; with no selection, Ctrl+Delete deletes
			/// to the mask end and Ctrl+Back deletes from the start up to the caret.
			/// </summary>
			protected override void OnKeyDown(KeyEventArgs e) {
				base.OnKeyDown(e);
				if((this._owner._mask == null) || (this._owner._mask.Length == 0))
					return;
				
				Keys keyCode = e.KeyCode;
				//handle the keys that don't process a character in OnKeyPress
				if (keyCode == Keys.Return || keyCode == Keys.Escape)
					this._autoEdit = false;
				if((keyCode == Keys.Insert) && (e.Modifiers == Keys.None)) {
					this._overType = !this._overType;
					return;
				}
				// Keys values for letters equal their upper-case character codes, so this tests
				// for Ctrl plus a letter.
				if (e.Control && char.IsLetter((char)keyCode)){
					if (keyCode == Keys.H)
						keyCode = Keys.Back;
					else{
						this._autoEdit = false;
						return; 
					}
				}
				if ((keyCode == Keys.Delete) || (keyCode == Keys.Back)){
					if (this.ReadOnly)
						return;

					int position = this.SelectionStart;
					int length = this.SelectionLength;

					switch (e.Modifiers){
						case Keys.Shift:
							if (keyCode == Keys.Delete)
								keyCode = Keys.Back;
							break;

						case Keys.Control:
							if (length == 0){
								if (keyCode == Keys.Delete){
									length = _owner._parsedMask.Length - position;
								}
								else {
									length = position == _owner._parsedMask.Length ? position : position + 1;
									position = 0;
								}
							}
							break;
					}

					if (!this._autoEdit)
						this._autoEdit = true;
					if (!this.BaseRemoveText(keyCode, position, length, false)){
						this.BadChar();

					}
					e.SuppressKeyPress = true;
				}
			}

			/// <summary>
			/// Each typed character goes through BaseInsertText; a refused one beeps, and Handled
			/// keeps the edit from inserting it either way.
			/// </summary>
			protected override void OnKeyPress(KeyPressEventArgs e) {
				base.OnKeyPress(e);
				if((this._owner._mask == null) || (this._owner._mask.Length == 0))
					return;
				if(!this._autoEdit){
					this._autoEdit = true;
					return;
				}
				if(!this.ReadOnly) {
					int position = this.SelectionStart;
					int length = this.SelectionLength;
					if(this.BaseInsertText(e.KeyChar, position, length, this._overType)){
						this.SelectionStart = this._selectionStart + 1;
						if(length > 0)
							this.SelectionLength = 0;
					}
					else
						this.BadChar();
					e.Handled = true;
					this._owner.OnMaskSettingChanged();
				}
			}

			protected override bool IsInputKey(Keys keyData) {
				// Return is not an input key here, so the form's dialog-key processing still
				// receives it.
				if((keyData & Keys.KeyCode) == Keys.Return)
					return false;
				return base.IsInputKey(keyData);
			}

			protected override void OnTextChanged(EventArgs e) {
				// Raises the owner's TextChanged whenever the inner text changes.
				base.OnTextChanged(e);
				this._owner.OnTextChanged(e);
			}

			protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
				bool handled = base.ProcessCmdKey(ref msg, keyData);
				if(handled == false && keyData == (Keys.Control | Keys.A)) { // ctrl+a
					this.SelectAll();
					handled = true;
				}
				return handled;
			}

			protected override void OnGotFocus(EventArgs e) {
				// Taking focus saves an undo snapshot and repaints, because the prompt and
				// placeholders depend on focus.
				base.OnGotFocus(e);
				this.SaveTextState();
				this._owner.OnMaskSettingChanged();
			}

			protected override void OnLostFocus(EventArgs e) {
				base.OnLostFocus(e);
				this._owner.OnMaskSettingChanged();
			}

			protected override void WndProc(ref Message m) {
				// With a mask, caret scrolling and text-limit messages are dropped, and undo, cut,
				// copy, paste and clear go through the mask routines instead of the edit's own
				// handling.
				if(this._owner._mask != null)
				{
					switch (m.Msg){
						case EM_SCROLLCARET:
						case EM_LIMITTEXT:
							return;

						case EM_UNDO:
						case WM_UNDO:
							// Undo restores the text and selection saved by SaveTextState; with none
							// saved it does nothing.
							if (this._undoText != null)
								this.SelectTextBoxText(this._undoText, true);
							return;

						case WM_CUT:
							if (!ReadOnly && this.CopyToClipboard()){
								if (!this.DeleteSelection())
									this.BadChar();
								return;
							}
							this.BadChar();
							return;

						case WM_COPY:
							this.CopyToClipboard();
							return;

						case WM_PASTE:
							if (!this.PasteText())
								this.BadChar();
							return;

						case WM_CLEAR:
							if (!this.DeleteSelection())
								this.BadChar();
							return;
					}
				}
				base.WndProc(ref m);
			}

			private bool DeleteSelection(){
				if (!ReadOnly){
					return this.BaseRemoveText(Keys.Delete, this.SelectionStart, this.SelectionLength, false);
				}
				return false;
			}

			private bool CopyToClipboard(){
				// An empty selection passes null to Hashing.SetClipboardData; the method reports
				// success in every case.
				string text = this.SelectedText;
				if (text.Length == 0)
					Hashing.SetClipboardData(DataFormats.Text, null);
				else
					Hashing.SetClipboardData(DataFormats.Text, text);
				return true;
			}

			private bool PasteText(){
				// Paste goes through TryInsertText, and the undo selection length is then set to
				// the pasted length.
				if (!ReadOnly){
					string text = Hashing.GetClipboardData(DataFormats.Text) as string;
					if (text != null && this.TryInsertText(text)){
						this._undoSelectionLength = (text == null) ? 0 : text.Length;
						return true;
					}
				}
				return false;
			}

			private void BadChar(){
				if(this._owner._beepOnError)
					LicenseSecurity.MessageBeep(-1);
			}

			internal void ClearSavedText() {
				this._undoText = null;
			}

			private void SelectTextBoxText(string text, bool setSelection) {
				// Reads the saved selection before SaveTextState overwrites it, so undo can
				// restore the earlier selection. Because the text being replaced is saved first, a
				// second undo brings the undone text back.
				int selectionStart = this._undoSelectionStart;
				int undoSelectionLength = this._undoSelectionLength;
				this.SaveTextState();
				this.Text = text;
				if(setSelection){
					this.SelectionStart = selectionStart;
					this.SelectionLength = undoSelectionLength;
				}
				this._owner.OnMaskSettingChanged();
			}

			private void SaveTextState() {
				this._undoText = this.Text;
				this._undoSelectionStart = this.SelectionStart;
				this._undoSelectionLength = this.SelectionLength;
			}
		}

		/// <summary>
		/// Returns whether c is accepted and may rewrite c through ref, for example to apply
		/// casing.
		/// </summary>
		internal delegate bool CharValidator(ref char c, CharacterCasing casing);

		/// <summary>
		/// Literal and Editable look only at the mask; Filled and Unfilled also compare the
		/// position with the current text length.
		/// </summary>
		private enum MaskCharKind {
			Literal = 0,
			Editable = 1,
			Unfilled = 2,
			Filled = 3,
		}
	}
}
