/*
 * Provides a spin box that holds a long within a minimum and maximum and shows it as fixed-width
 * uppercase hexadecimal. The up and down buttons step the value by the increment and clamp it to
 * the range. Typed text is filtered key by key and is parsed back into the value only when Enter
 * is pressed or focus leaves. Every path ends in UpdateEditText, which rewrites the text and
 * raises ValueChanged when the value differs from the last one reported.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace BelroRo
{
	public class AddressUpDown : UpDownBase
	{
		#region Members
		protected long value;
		protected long minimum;

		protected long maximum = 255;

		protected long increment = 1;
		protected int numberOfDigits = 2;
		// This saves a little overhead compared to just doing the hexformatting
		// inline at the cost of a little flexibilty, but since there are no odd
		// hexadecimal formats it should be fine.
		protected string formatString = "X2";

		/// <summary>
		/// Last value reported through ValueChanged; comparing against it stops repeated text
		/// refreshes from raising the event again.
		/// </summary>
		protected long previousValue;

		/// <summary>
		/// Set in KeyDown and read in the KeyPress that follows, carrying whether to swallow the
		/// typed character and whether Enter should commit the text.
		/// </summary>
		private bool isInvalidKeyPressed;
		private bool isEnterKeyPressed;

		private IContainer components;
		#endregion

		#region Properties
		public long Value
		{
			get { return value; }
			set
			{
				if (value < minimum || value > maximum)
				{
					throw new ArgumentOutOfRangeException("Value");
				}
				this.value = value;
				UpdateEditText();
			}
		}

		public long Minimum
		{
			get { return minimum; }
			set
			{
				minimum = value;

				if (minimum > maximum)
				{
					maximum = minimum;
				}

				// Assigning through Value rather than the field refreshes the text and may raise
				// ValueChanged.
				if (Value < minimum)
				{
					Value = minimum;
				}
			}
		}

		public long Maximum
		{
			get { return maximum; }
			set
			{
				maximum = value;

				if (maximum < minimum)
				{
					minimum = maximum;
				}

				if (Value > maximum)
				{
					Value = maximum;
				}
			}
		}
		
		public long Increment
		{
			get { return this.increment; }
			set
			{
				if (value < 1)
				{
					throw new ArgumentOutOfRangeException("Increment");
				}

				this.increment = value;
			}
		}

		public int NumberOfDigits
		{
			get { return numberOfDigits; }
			set
			{
				if (value < 1 || value > 16)
				{
					throw new ArgumentOutOfRangeException("NumberOfDigits");
				}

				numberOfDigits = value;
				// For example, 4 digits gives "X4", so the value 10 shows as "000A".
				formatString = "X" + numberOfDigits.ToString();
				UpdateEditText();
			}
		}

		/// <summary>
		/// Hidden from the property grid and from data binding, because the text is derived from
		/// Value.
		/// </summary>
		[Bindable(false), Browsable(false)]
		public override string Text
		{
			get { return base.Text; }
			set { base.Text = value; }
		}
		#endregion

		#region Events
		private EventHandler valueChanged;

		[Category("Action")]
		public event EventHandler ValueChanged
		{
			add { valueChanged += value; }
			remove { valueChanged -= value; }
		}
		#endregion

		#region Methodes
		#region Constructors
		public AddressUpDown()
		{
			InitializeComponent();

			// Register the event handler for the keys.
			this.KeyDown += new KeyEventHandler(this.AddressUpDown_KeyDown);
			this.KeyPress += new KeyPressEventHandler(this.AddressUpDown_KeyPress);
			this.Leave += new EventHandler(this.AddressUpDown_Leave);
		}
		#endregion

		#region UpDownBase
		public override void DownButton()
		{

			// Writes the field directly and clamps it, so stepping past a bound stops at the bound
			// instead of throwing as the Value setter would.
			value -= increment;
			if (value < minimum)
			{
				value = minimum;
			}
			UpdateEditText();
		}

		public override void UpButton()
		{
			value += increment;
			if (value > maximum)
			{
				value = maximum;
			}
			UpdateEditText();
		}

		protected override void ValidateEditText()
		{
	
		}

		protected override void UpdateEditText()
		{
			// Set the text to the integer value in hexadecimal base.
			Text = value.ToString(formatString);
			// Select it so its easier to change.
			Select(Text.Length, 0);
			// Skipped at design time so that no handlers run in the designer.
			if (DesignMode == false && value != previousValue)
			{
				previousValue = value;
				if (valueChanged != null)
				{
					valueChanged(this, new EventArgs());
				}
			}
		}
		#endregion


		private void AddressUpDown_KeyDown(object sender, KeyEventArgs e)
		{
			// Every key starts out rejected and is let through only by the cases below.
			isInvalidKeyPressed = true;
			isEnterKeyPressed = false;

			if ((e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9) ||
				(e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9) ||
				(e.KeyCode >= Keys.A && e.KeyCode <= Keys.F))
			{
				// A digit is allowed only if replacing the selection keeps the text within
				// numberOfDigits. With 2 digits and "0A" shown, nothing selected gives 2 - 0 = 2
				// and the key is rejected, while one selected character gives 1 and the key is
				// accepted.
				if (Text.Length - Controls.OfType<TextBox>().First().SelectionLength < numberOfDigits)
				{
					isInvalidKeyPressed = false;
				}
			}
			else if (e.KeyCode == Keys.Back)
			{
				isInvalidKeyPressed = false;
				// We dont need to check for text length because
				// a backspace can always be made.
			}
			else if (e.KeyCode == Keys.Return)
			{
				isInvalidKeyPressed = false;
				isEnterKeyPressed = true;
			}
		}

		private void AddressUpDown_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (isInvalidKeyPressed == true)
			{
				e.Handled = true;
			}
			if (isEnterKeyPressed == true)
			{
				// Enter commits the typed text: it is parsed and clamped, then reformatted.
				UpdateValue();
				UpdateEditText();
			}
		}

		// Refresh when you leave the control.
		private void AddressUpDown_Leave(object sender, EventArgs e)
		{
			UpdateValue();
			UpdateEditText();
		}

		private bool HexToDec(string hex, out long dec)
		{
			long result = 0;
			long currentPosValue = 1;

			// Reads from the rightmost digit, and the shift by 4 multiplies the place value by 16
			// each step; "1F" gives 15*1 + 1*16 = 31. An empty string yields 0 and returns true.
			for (int i = hex.Length - 1; i >= 0; i--)
			{
				if (hex[i] >= '0' && hex[i] <= '9')
				{
					result += (hex[i] - '0') * currentPosValue;
				}
				else if (hex[i] >= 'A' && hex[i] <= 'F')
				{
					result += (hex[i] - 'A' + 10) * currentPosValue;
				}
				else if (hex[i] >= 'a' && hex[i] <= 'f')
				{
					result += (hex[i] - 'a' + 10) * currentPosValue;
				}
				else
				{
					// Any character that is not a hex digit fails the whole parse.
					dec = 0;
					return false;
				}
				currentPosValue = currentPosValue << 4;
			}
			dec = result;
			return true;
		}

		// Validates and sets the text.
		private void UpdateValue()
		{
			long newValue;
			// On a failed parse the value is left unchanged, so the following UpdateEditText
			// restores the previous text. Results outside the range are clamped rather than
			// rejected.
			if (HexToDec(Text, out newValue))
			{
				if (newValue < minimum)
				{
					newValue = minimum;
				}
				if (newValue > maximum)
				{
					newValue = maximum;
				}
				this.value = newValue;
			}
		}
		#endregion

		#region Components

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		}
		#endregion
	}
}
