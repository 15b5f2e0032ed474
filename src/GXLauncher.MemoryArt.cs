/*
 * Paints the graphics-memory panel at fixed pixel positions. Render draws the header and GPU box,
 * then takes one of three paths: it hands off to Review for pending changes, shows an unavailable
 * message when usage or capacity is unusable, or draws the usage figures, a bar with a budget
 * marker, the current settings and a bottom row chosen by state. The hot argument marks one hover
 * target. Its values 0, 1 and 2 match the close button, GPU box and action bar rectangles in
 * Areas, so Areas and the drawing coordinates must change together.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

internal partial class GXLauncher
{
    sealed partial class MemoryArt
    {
        static readonly Color ink = C(0xf7f6ff), muted = C(0xbab9d3), violet = C(0xc5a2ff), line = C(0x393750), tile = C(0x201f35);
        /// <summary>
        /// Indexed by MemoryView.Level, so the level must stay between 0 and 2: green within
        /// budget, amber near the limit, red over budget.
        /// </summary>
        static readonly Color[] tones = { C(0x58e2b2), C(0xffd368), C(0xff7d91) };
        /// <summary>
        /// Hit rectangles in hot order: index 0 is the close button, 1 the GPU box and 2 the bottom
        /// action bar. Each one repeats the coordinates Render draws for that area.
        /// </summary>
        public static readonly RectangleF[] Areas = { new RectangleF(612, 18, 44, 42), new RectangleF(24, 75, 632, 64), new RectangleF(24, 455, 632, 51) };
        public void Render(MemoryView v, int hot)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            Box(1, 1, 678, 528, 22, C(0x171528), C(0x10101d), C(0x665086));
            Box(24, 18, 44, 44, 13, C(0x50248b), C(0x311d59), C(0x8051bd));
            Chip(35, 29);
            Label(L("Memoria gráfica", "Graphics memory", "Memória gráfica"), 80, 17, 350, 45, 25, ink, true);
            Label("VODKA  " + v.version, 428, 21, 168, 37, 14, violet, true, 2);
            // The close button gets a lighter fill and a violet border only while hot is 0.
            Box(612, 18, 44, 42, 12, hot == 0 ? line : tile, tile, hot == 0 ? violet : line);
            Stroke(ink, 2, 628, 33, 640, 45); Stroke(ink, 2, 640, 33, 628, 45);
            // Switching is offered only with more than one card and outside the undo and review
            // states. The violet hover border for hot 1 is still drawn when switching is not
            // offered.
            bool sel = v.multiple && !v.undo && !v.review; Box(24, 75, 632, 64, 13, C(0x292442), tile, hot == 1 ? violet : line);
            Label(sel ? L("GPU  ·  Pulsar para cambiar", "GPU  ·  Click to switch", "GPU  ·  Clique para trocar") : "GPU", 40, 81, 395, 21, 12, violet, true);
            Label(v.card.Name + (sel ? "  ›" : ""), 40, 101, 400, 30, 17, ink, true);
            Label(L("Memoria dedicada", "Dedicated memory", "Memória dedicada"), 448, 81, 189, 21, 13, muted, false, 2);
            Label(Units(v.capacity), 446, 101, 191, 30, 18, ink, true, 2);
            // Review replaces the whole lower panel and returns early, so none of the estimate
            // drawing below runs in that state.
            if (v.review) { Review(v, hot); return; }
            // Guards the divisions by capacity in the percentage, bar width and marker position. A
            // negative used value means there is no estimate.
            if (v.used < 0 || v.capacity <= 0) { Label(L("Estimación no disponible", "Estimate unavailable", "Estimativa indisponível"), 25, 200, 630, 50, 18, muted, true, 1); return; }
            Color t = tones[v.Level];
            string tx = v.Level == 2 ? L("Supera el presupuesto", "Over budget", "Acima do orçamento") : v.Level == 1 ? L("Cerca del límite", "Near the limit", "Perto do limite") : L("Dentro del presupuesto", "Within budget", "Dentro do orçamento");
            Label(L("Uso estimado", "Estimated usage", "Uso estimado"), 26, 151, 280, 24, 14, muted);
            Label(Units(v.used), 24, 174, 208, 47, 34, ink, true);
            // For example, 6 GB used of 8 GB gives 75 and shows "75 %". The "0.#" format keeps at
            // most one decimal.
            double pct = 100.0 * v.used / v.capacity; Label(pct.ToString("0.#") + " %", 235, 179, 125, 36, 21, t, true);
            Box(390, 174, 266, 36, 18, C(0x211f33), C(0x211f33), line); Box(406, 188, 8, 8, 4, t, t, t); Label(tx, 421, 174, 227, 36, 15, t, true, 1);
            Box(26, 235, 628, 13, 7, C(0x35324c), C(0x35324c), C(0x35324c));
            // Bar width is scaled to 628 px and clamped, so usage above capacity fills the track
            // without overflowing. For example, 6 of 8 GB gives 471 px.
            float w = Math.Min(628, 628 * v.used / (float)v.capacity); Color[] fill = { C(0x229b85), C(0xe49832), C(0xde3867) };
            if (w > 0) Box(26, 235, w, 13, 7, fill[v.Level], t, Color.Transparent);
            // The budget marker sits at the same scale. For example, a 6.8 GB limit on 8 GB lands
            // at 26 + 534 = 560.
            int x = 26 + (int)Math.Round(628.0 * v.limit / v.capacity); Stroke(ink, 2, x, 229, x, 254); Stroke(ink, 2, x - 4, 226, x, 229, x + 4, 226);
            // Remaining memory is floored at zero when usage exceeds capacity.
            Label(L("Restante est.", "Est. remaining", "Restante est.") + "   " + Units(Math.Max(0, v.capacity - v.used)), 24, 258, 263, 32, 14, muted, true);
            Label(L("Presupuesto recomendado", "Recommended budget", "Orçamento recomendado") + "   " + Units(v.limit), 284, 258, 372, 32, 14, ink, true, 2);
            GraphicsPrefs p = v.state.P; Box(24, 319, 632, 83, 14, tile, C(0x1b1b2e), line);
            // These dividers separate the four Field columns that start at x 38, 165, 346 and 491.
            foreach (int lx in new[] { 154, 333, 478 }) Stroke(line, 1, lx, 338, lx, 383);
            Field(38, 112, L("Perfil", "Profile", "Perfil"), "Series " + p.Profile);
            Field(165, 165, L("Resolución", "Resolution", "Resolução") + (p.Resolution == "Auto" ? " · Auto" : ""), OutputSize(p).Replace("x", " × "));
            Field(346, 129, L("Escalador", "Upscaler", "Escalonador"), p.Upscaler == "off" ? "TAAU" : ES(p.Upscaler));
            // A native quality is shown as "quality" when NativeSize is false. Off and auto
            // upscalers show a dash and Auto instead of a quality.
            Field(491, 160, L("Calidad", "Quality", "Qualidade"), p.Upscaler == "off" ? "—" : p.Upscaler == "auto" ? "Auto" : GXLang.T(ES(p.Quality == "native" && !NativeSize(p) ? "quality" : p.Quality)));
            // An "auto" generator displays the upscaler's name beside the frame-generation mode.
            Label(L("Generación de fotogramas", "Frame generation", "Geração de quadros") + "   ·   " + (p.FG == "off" ? GXLang.T(ES("off")) : ES(p.Generator == "auto" ? p.Upscaler : p.Generator) + " " + ES(p.FG)), 24, 286, 632, 29, 14, violet, true);
            Label(L("Estimación de VODKA. El consumo real puede variar.", "VODKA estimate. Actual usage may vary.", "Estimativa do VODKA. O uso real pode variar."), 24, 409, 632, 35, 14, muted, false, 1);
            // The bottom row is exclusive. An actionable state shows the button, otherwise the
            // level picks a red hint, an amber notice or a green confirmation.
            if (v.Actionable) ActionBar(v.undo ? L("Deshacer optimización", "Undo optimization", "Desfazer otimização") : L("Optimizar según mi tarjeta gráfica", "Optimize for my graphics card", "Otimizar para minha placa de vídeo"), hot);
            else if (v.Level == 2) Label(L("Reduce la resolución manualmente para liberar memoria.", "Lower resolution manually to free memory.", "Reduza a resolução manualmente para liberar memória."), 24, 455, 632, 51, 15, t, true, 1);
            else if (v.Level == 1) { Box(24, 455, 632, 51, 13, C(0x382e1d), C(0x2b251e), C(0x715633)); Label(L("Margen reducido · Sin ajustes automáticos disponibles", "Low headroom · No automatic changes available", "Margem reduzida · Sem ajustes automáticos disponíveis"), 24, 455, 632, 51, 15, t, true, 1); }
            else { Box(24, 455, 632, 51, 13, C(0x153631), C(0x142b2b), C(0x286053)); Stroke(tones[0], 2.5f, 143, 480, 149, 486, 160, 474); Label(L("Configuración adecuada para tu GPU", "Settings suitable for your GPU", "Configuração adequada para sua GPU"), 168, 455, 453, 51, 17, tones[0], true); }
        }
        void ActionBar(string title, int hot)
        {
            // While hot is 2 the button brightens and gets an ink border.
            Box(24, 455, 632, 51, 13, hot == 2 ? C(0xa460ff) : C(0x8f47df), C(0x5724af), hot == 2 ? ink : violet);
            Label(title, 40, 455, 600, 51, 17, ink, true, 1); Stroke(ink, 2, 620, 475, 626, 481, 620, 487);
        }
        void Review(MemoryView v, int hot)
        {
            Label(L("Revisar cambios", "Review changes", "Revisar alterações"), 32, 148, 305, 42, 21, ink, true);
            Label(Units(v.used) + " → " + Units(v.projected), 333, 148, 315, 42, 18, violet, true, 2);
            // Rows advance 29 px from y 195, so six items fit above the note at 377. A seventh
            // would draw over it.
            int yy = 195; foreach (string item in v.changes.Split('\n')) { Label("•   " + item, 40, yy, 600, 29, 16, ink); yy += 29; }
            // A projection still above the budget switches the note to a red warning.
            string note = v.projected > v.limit ? L("La estimación seguirá por encima del presupuesto.", "The estimate will still exceed the budget.", "A estimativa ainda ficará acima do orçamento.") : L("Se conservan la resolución y los FPS objetivo.", "Resolution and target FPS stay unchanged.", "A resolução e o FPS alvo serão mantidos.");
            Label(note, 24, 377, 632, 35, 15, v.projected > v.limit ? tones[2] : muted, true, 1);
            Label(L("Esc o × para volver sin aplicar", "Esc or × to go back without applying", "Esc ou × para voltar sem aplicar"), 24, 411, 632, 32, 14, muted, false, 1);
            ActionBar(L("Aplicar cambios", "Apply changes", "Aplicar alterações"), hot);
        }
    }
}
