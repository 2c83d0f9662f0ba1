using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DSP_Mod_Settings.Integration
{
	/// <summary>
	/// InputField standard + overlay de texto. Quando desfocado, o texto real não é exibido e o overlay
	/// recebe uma cópia sincronizada; quando focado, o overlay é escondido e o texto real volta a aparecer.
	/// </summary>
	internal sealed class ModInputField : InputField
	{
		private Text _overlay;

		public void AttachOverlay(Text overlay)
		{
			_overlay = overlay;
			// Sync at once so the correct text shows before the next Update.
			Sync();
		}

		// Sincroniza por frame: focado = cursor/seleção/padrão (Unity), overlay escondido;
		// desfocado = cópia, só o overlay mostra a cópia, Unity esconde a própria.
		private void Update()
		{
			Sync();
		}

		private void Sync()
		{
			// Without an overlay, the real text is left untouched.
			if (_overlay == null) return;

			bool focused = isFocused;
			// While editing, the overlay keeps the last unfocused text.
			if (!focused) _overlay.text = text;            // mantém a cópia em dia só quando recolhido
			// Assign only on change, so the enabled flag isn't rewritten every frame.
			if (_overlay.enabled == focused) _overlay.enabled = !focused;
			Text real = textComponent;
			if (real != null && real.enabled != focused) real.enabled = focused;
		}
	}
}
