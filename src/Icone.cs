/*
 * Draws small line icons straight onto a caller's Graphics, each scaled to whatever Rectangle it
 * is given. Every drawing method first calls Prepara and then maps fractional coordinates (0 to 1
 * across the rectangle) to device points through P. Round parts take their radius from Min, so
 * circles stay round when the rectangle is not square. Pen widths are fixed numbers between 2 and
 * 3.5 and do not grow or shrink with the rectangle. The class holds no state; the only thing
 * shared between calls is the Graphics object, whose smoothing mode Prepara changes and leaves
 * changed.
 */
using System.Drawing.Drawing2D;

namespace PrileRix
{
    /// <summary>
    /// Icone disegnate al volo dal motore grafico, con spessori e proporzioni
    /// relative al rettangolo ricevuto.
    /// </summary>
    internal static class Icone
    {
        /// <summary>
        /// Turns fractions of the rectangle into a point: with a = (10, 20, 40, 40), fx = 0.5 and
        /// fy = 0.25 give (10 + 20, 20 + 10) = (30, 30). Values outside 0..1 would land outside the
        /// rectangle.
        /// </summary>
        private static PointF P(Rectangle a, float fx, float fy) => new PointF(a.X + a.Width * fx, a.Y + a.Height * fy);
        /// <summary>
        /// The shorter side, so radii derived from it fit inside a rectangle of any aspect ratio.
        /// </summary>
        private static float Min(Rectangle a) => Math.Min(a.Width, a.Height);
        /// <summary>
        /// Sets anti-aliasing on the caller's Graphics and does not restore it, so later drawing on
        /// the same object stays smoothed.
        /// </summary>
        private static void Prepara(Graphics g) => g.SmoothingMode = SmoothingMode.AntiAlias;

        /// <summary>
        /// Draws a two-segment chevron whose tip is at the right middle; with se90gradi it is
        /// rotated so the tip points down instead.
        /// </summary>
        internal static void Disegnafrecciafnz(Graphics g, Rectangle a, Color colore, bool se90gradi)
        {
            Prepara(g);
            // Saved after Prepara, so the Restore below undoes the rotation but keeps
            // anti-aliasing on.
            GraphicsState stato = g.Save();
            if (se90gradi)
            {
                // GDI+ prepends each transform call, so points are moved to the origin, rotated 90
                // degrees clockwise on screen, then moved back: the rotation pivots on the
                // rectangle's centre instead of the Graphics origin.
                PointF centro = new PointF(a.X + a.Width / 2f, a.Y + a.Height / 2f);
                g.TranslateTransform(centro.X, centro.Y);
                g.RotateTransform(90f);
                g.TranslateTransform(-centro.X, -centro.Y);
            }
            using var penna = new Pen(colore, 2.5f);
            using var percorso = new GraphicsPath();
            // The second segment starts where the first ends, so both form one open figure and the
            // tip is drawn as a join, not two caps.
            percorso.AddLine(P(a, 0.3f, 0.3f), P(a, 0.7f, 0.5f));
            percorso.AddLine(P(a, 0.7f, 0.5f), P(a, 0.3f, 0.7f));
            g.DrawPath(penna, percorso);
            // Without this the rotation would stay on g and shift everything drawn afterwards.
            g.Restore(stato);
        }

        /// <summary>
        /// A left-pointing chevron, taller than the one above: it spans 0.2 to 0.8 vertically with
        /// its tip at x 0.3.
        /// </summary>
        internal static void Disegnaindietrofnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            using var penna = new Pen(colore, 2.5f);
            using var percorso = new GraphicsPath();
            percorso.AddLine(P(a, 0.7f, 0.2f), P(a, 0.3f, 0.5f));
            percorso.AddLine(P(a, 0.3f, 0.5f), P(a, 0.7f, 0.8f));
            g.DrawPath(penna, percorso);
        }

        internal static void Disegnacasafnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            using var penna = new Pen(colore, 2.2f);
            using var percorso = new GraphicsPath();
            // A roof point and four sides; the open end at (0.18, 0.45) is joined back to the apex
            // by CloseFigure.
            percorso.AddLine(P(a, 0.5f, 0.15f), P(a, 0.82f, 0.45f));
            percorso.AddLine(P(a, 0.82f, 0.45f), P(a, 0.82f, 0.85f));
            percorso.AddLine(P(a, 0.82f, 0.85f), P(a, 0.18f, 0.85f));
            percorso.AddLine(P(a, 0.18f, 0.85f), P(a, 0.18f, 0.45f));
            percorso.CloseFigure();
            g.DrawPath(penna, percorso);
        }

        internal static void Disegnacercafnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            using var penna = new Pen(colore, 2.5f);
            // Lens radius and centre: in a 24 by 24 rectangle the radius is 6.72 and the centre
            // (10.08, 10.08), so the lens edge along the diagonal is near 14.8, which is where the
            // handle starting at 0.62 × 24 = 14.88 begins.
            float raggio = Min(a) * 0.28f;
            PointF testa = P(a, 0.42f, 0.42f);
            g.DrawEllipse(penna, testa.X - raggio, testa.Y - raggio, raggio * 2, raggio * 2);
            g.DrawLine(penna, P(a, 0.62f, 0.62f), P(a, 0.88f, 0.88f));
        }

        internal static void Disegnaaggiornafnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            using var penna = new Pen(colore, 2.5f);
            // The arc uses a itself as its bounding ellipse, starting at -30 degrees and sweeping
            // 280 degrees clockwise to 250 degrees, which leaves a gap at the upper right.
            g.DrawArc(penna, a, -30f, 280f);
            // The radius comes from Width only, so the arrowhead lands on the arc's start exactly
            // when a is square.
            float centroX = a.X + a.Width / 2f, centroY = a.Y + a.Height / 2f, raggio = a.Width / 2f;
            // Same angle as the arc's start, so the arrowhead's tip sits on that end: with radius
            // 10 the tip is at (centroX + 8.66, centroY - 5).
            double angoloPunta = -Math.PI / 6;
            float px = centroX + raggio * (float)Math.Cos(angoloPunta);
            float py = centroY + raggio * (float)Math.Sin(angoloPunta);
            float lunghezzaPunta = raggio * 0.65f, semilarghezzaPunta = raggio * 0.4f;
            // dir is the tangent in the direction the arc sweeps, (0.5, 0.866) here, and perp is
            // the outward radius, (0.866, -0.5), so the head extends back along the arc.
            float dirX = -(float)Math.Sin(angoloPunta), dirY = (float)Math.Cos(angoloPunta);
            float perpX = (float)Math.Cos(angoloPunta), perpY = (float)Math.Sin(angoloPunta);
            // The two base corners sit lunghezzaPunta along the tangent and ±semilarghezzaPunta across
            // it. With radius 10 that is 6.5 along and ±4 across.
            PointF punta1 = new PointF(px + dirX * lunghezzaPunta + perpX * semilarghezzaPunta, py + dirY * lunghezzaPunta + perpY * semilarghezzaPunta);
            PointF punta2 = new PointF(px + dirX * lunghezzaPunta - perpX * semilarghezzaPunta, py + dirY * lunghezzaPunta - perpY * semilarghezzaPunta);
            using var spazzola = new SolidBrush(colore);
            using var freccia = new GraphicsPath();
            freccia.AddLine(new PointF(px, py), punta1);
            freccia.AddLine(punta1, punta2);
            // Closes the tip-corner-corner outline into a triangle so FillPath fills it as a solid
            // head.
            freccia.CloseFigure();
            g.FillPath(spazzola, freccia);
        }

        internal static void Disegnapiufnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            using var penna = new Pen(colore, 2.5f);
            // A vertical and a horizontal stroke of equal length, both crossing at the centre.
            g.DrawLine(penna, P(a, 0.5f, 0.15f), P(a, 0.5f, 0.85f));
            g.DrawLine(penna, P(a, 0.15f, 0.5f), P(a, 0.85f, 0.5f));
        }

        internal static void Disegnaxfnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            using var penna = new Pen(colore, 2.5f);
            // Two diagonals inset by 0.2 on each side, crossing at the centre.
            g.DrawLine(penna, P(a, 0.2f, 0.2f), P(a, 0.8f, 0.8f));
            g.DrawLine(penna, P(a, 0.8f, 0.2f), P(a, 0.2f, 0.8f));
        }

        internal static void Disegnaelencofnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            using var penna = new Pen(colore, 2.2f);
            for (int i = 0; i < 3; i++)
            {
                // Rows fall at 0.28, 0.52 and 0.76, evenly spaced by 0.24.
                float y = 0.28f + (i * 0.24f);
                g.DrawLine(penna, P(a, 0.15f, y), P(a, 0.85f, y));
            }
        }

        internal static void Disegnarubricafnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            using var spazzola = new SolidBrush(colore);
            // A filled disc of radius 0.18 × Min for the head, centred at (0.5, 0.35).
            float raggioTesta = Min(a) * 0.18f;
            PointF centroTesta = P(a, 0.5f, 0.35f);
            g.FillEllipse(spazzola, centroTesta.X - raggioTesta, centroTesta.Y - raggioTesta, raggioTesta * 2, raggioTesta * 2);
            using var penna = new Pen(colore, 2.2f);
            using var spalle = new GraphicsPath();
            // Control points sit at one and two thirds of the width and 0.2 above the ends, so the
            // shoulder curve peaks at (0.85 + 3 × 0.65 + 3 × 0.65 + 0.85) / 8 = 0.70 of the
            // height.
            spalle.AddBezier(P(a, 0.25f, 0.85f), P(a, 0.25f + 0.5f / 3, 0.85f - 0.2f), P(a, 0.25f + 2 * 0.5f / 3, 0.85f - 0.2f), P(a, 0.75f, 0.85f));
            g.DrawPath(penna, spalle);
        }

        internal static void Disegnastatistichefnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            // The thickest pen in the class, so the three strokes read as bars.
            using var penna = new Pen(colore, 3.5f);
            float[] altezze = { 0.4f, 0.7f, 0.55f };
            for (int i = 0; i < altezze.Length; i++)
            {
                // Bars stand at x 0.2, 0.5 and 0.8 on a common base at 0.85, rising to 0.45, 0.15
                // and 0.30 respectively.
                float fx = 0.2f + (i * 0.3f);
                g.DrawLine(penna, P(a, fx, 0.85f), P(a, fx, 0.85f - altezze[i]));
            }
        }

        internal static void Disegnascaricafnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            // Round caps and joins make the loose stroke ends and the head's corner look rounded.
            using var penna = new Pen(colore, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            using var freccia = new GraphicsPath();
            freccia.AddLine(P(a, 0.5f, 0.12f), P(a, 0.5f, 0.6f));
            // Without a new figure the path would add a segment from the shaft's end to the head's
            // first point; the two head strokes then share (0.5, 0.6) and stay in one figure.
            freccia.StartFigure();
            freccia.AddLine(P(a, 0.28f, 0.4f), P(a, 0.5f, 0.6f));
            freccia.AddLine(P(a, 0.5f, 0.6f), P(a, 0.72f, 0.4f));
            g.DrawPath(penna, freccia);
            // A separate base line under the arrow.
            g.DrawLine(penna, P(a, 0.2f, 0.85f), P(a, 0.8f, 0.85f));
        }

        internal static void Disegnacestinofnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            using var penna = new Pen(colore, 2.2f);
            // The lid is wider than the body, whose top edge is left open because no CloseFigure
            // is called; the lid covers it.
            g.DrawLine(penna, P(a, 0.2f, 0.28f), P(a, 0.8f, 0.28f));
            using var contenitore = new GraphicsPath();
            contenitore.AddLine(P(a, 0.28f, 0.28f), P(a, 0.32f, 0.88f));
            contenitore.AddLine(P(a, 0.32f, 0.88f), P(a, 0.68f, 0.88f));
            contenitore.AddLine(P(a, 0.68f, 0.88f), P(a, 0.72f, 0.28f));
            g.DrawPath(penna, contenitore);
        }

        internal static void Disegnaspostafnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            using var penna = new Pen(colore, 2.5f);
            // The shaft stops at 0.75 while the head's tip is at 0.85, so the shaft ends inside
            // the head instead of poking past it.
            g.DrawLine(penna, P(a, 0.15f, 0.5f), P(a, 0.75f, 0.5f));
            using var punte = new GraphicsPath();
            punte.AddLine(P(a, 0.55f, 0.28f), P(a, 0.85f, 0.5f));
            punte.AddLine(P(a, 0.85f, 0.5f), P(a, 0.55f, 0.72f));
            g.DrawPath(penna, punte);
        }

        internal static void Disegnaspamfnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            using var penna = new Pen(colore, 2.2f);
            using var triangolo = new GraphicsPath();
            // The triangle's outline is closed back to its apex by CloseFigure; a vertical stroke
            // and a small dot of radius 0.03 × Min sit inside it.
            triangolo.AddLine(P(a, 0.5f, 0.12f), P(a, 0.9f, 0.85f));
            triangolo.AddLine(P(a, 0.9f, 0.85f), P(a, 0.1f, 0.85f));
            triangolo.CloseFigure();
            g.DrawPath(penna, triangolo);
            g.DrawLine(penna, P(a, 0.5f, 0.4f), P(a, 0.5f, 0.62f));
            using var spazzola = new SolidBrush(colore);
            float raggio = Min(a) * 0.03f;
            PointF punto = P(a, 0.5f, 0.72f);
            g.FillEllipse(spazzola, punto.X - raggio, punto.Y - raggio, raggio * 2, raggio * 2);
        }

        internal static void Disegnafrecciacurvafnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            using var penna = new Pen(colore, 2.2f);
            using var curva = new GraphicsPath();
            // Only the curve is drawn; punta is never reached, it just pulls the controls. With a
            // 30 by 30 rectangle at the origin: start (22.5, 7.5), end (9, 22.5), controls (9.5,
            // 7.5) and (7, 17.5).
            PointF inizio = P(a, 0.75f, 0.25f), fine = P(a, 0.3f, 0.75f), punta = P(a, 0.1f, 0.25f);
            // The first control is two thirds of the way from the start toward punta, the second
            // one third of the way from the end toward punta.
            curva.AddBezier(inizio, new PointF(inizio.X + (punta.X - inizio.X) * 2 / 3, inizio.Y + (punta.Y - inizio.Y) * 2 / 3),
                new PointF(fine.X + (punta.X - fine.X) * 1 / 3, fine.Y + (punta.Y - fine.Y) * 1 / 3), fine);
            g.DrawPath(penna, curva);
        }

        internal static void Disegnarispondifnz(Graphics g, Rectangle a, Color colore, bool doppia = false)
        {
            Prepara(g);
            using var penna = new Pen(colore, 2.2f);
            // Same curve construction as above, ending at angolo, where the L-shaped head is
            // drawn.
            PointF inizio = P(a, 0.78f, 0.28f), angolo = P(a, 0.18f, 0.62f), punta = P(a, 0.18f, 0.28f);
            using (var curva = new GraphicsPath())
            {
                curva.AddBezier(inizio, new PointF(inizio.X + (punta.X - inizio.X) * 2 / 3, inizio.Y + (punta.Y - inizio.Y) * 2 / 3),
                    new PointF(angolo.X + (punta.X - angolo.X) * 1 / 3, angolo.Y + (punta.Y - angolo.Y) * 1 / 3), angolo);
                g.DrawPath(penna, curva);
            }
            // Punta della freccia: due segmenti che formano una "L" al punto di arrivo.
            void Disegnapunta(float spostamento)
            {
                // A horizontal arm out to the right and a vertical arm upward, meeting at the
                // curve's end point shifted right by spostamento.
                using var percorsoPunta = new GraphicsPath();
                percorsoPunta.AddLine(P(a, 0.4f + spostamento, 0.62f), P(a, 0.18f + spostamento, 0.62f));
                percorsoPunta.AddLine(P(a, 0.18f + spostamento, 0.62f), P(a, 0.18f + spostamento, 0.4f));
                g.DrawPath(penna, percorsoPunta);
            }
            Disegnapunta(0f);
            // The second L is 0.16 to the right, with its corner at x 0.34, over the same pen and
            // rectangle captured by the local function.
            if (doppia) Disegnapunta(0.16f); // rispondi a tutti
        }

        internal static void Disegnainoltrafnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            using var penna = new Pen(colore, 2.2f);
            using var freccia = new GraphicsPath();
            // Each of the three strokes is its own figure so none are joined; all three meet at
            // the tip (0.75, 0.5), and the shaft runs left to 0.15.
            freccia.AddLine(P(a, 0.35f, 0.22f), P(a, 0.75f, 0.5f));
            freccia.StartFigure();
            freccia.AddLine(P(a, 0.75f, 0.5f), P(a, 0.35f, 0.78f));
            freccia.StartFigure();
            freccia.AddLine(P(a, 0.75f, 0.5f), P(a, 0.15f, 0.5f));
            g.DrawPath(penna, freccia);
        }

        internal static void Disegnaordinefnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            using var penna = new Pen(colore, 2.2f);
            // An up arrow on x 0.3 with its head at the top and a down arrow on x 0.7 with its
            // head at the bottom, each head made of two diagonal strokes.
            g.DrawLine(penna, P(a, 0.3f, 0.15f), P(a, 0.3f, 0.85f));
            g.DrawLine(penna, P(a, 0.3f, 0.15f), P(a, 0.15f, 0.32f));
            g.DrawLine(penna, P(a, 0.3f, 0.15f), P(a, 0.45f, 0.32f));
            g.DrawLine(penna, P(a, 0.7f, 0.85f), P(a, 0.7f, 0.15f));
            g.DrawLine(penna, P(a, 0.7f, 0.85f), P(a, 0.55f, 0.68f));
            g.DrawLine(penna, P(a, 0.7f, 0.85f), P(a, 0.85f, 0.68f));
        }

        internal static void Disegnacontrassegnofnz(Graphics g, Rectangle a, Color colore, bool pieno)
        {
            Prepara(g);
            // The inner radius is 0.42 of the outer: with Min 20 the points are 9.2 and 3.864 from
            // the centre.
            float raggioEsterno = Min(a) * 0.46f, raggioInterno = raggioEsterno * 0.42f;
            PointF centro = new PointF(a.X + a.Width / 2f, a.Y + a.Height / 2f);
            PointF[] punti = new PointF[10];
            for (int i = 0; i < 10; i++)
            {
                float raggio = i % 2 == 0 ? raggioEsterno : raggioInterno;
                // Ten vertices 36 degrees apart, starting at -90 degrees so vertex 0 is the top
                // point; even indices take the outer radius, odd ones the inner, which gives five
                // points.
                double angolo = (Math.PI / 5 * i) - Math.PI / 2;
                punti[i] = new PointF(centro.X + (float)(raggio * Math.Cos(angolo)), centro.Y + (float)(raggio * Math.Sin(angolo)));
            }
            using var percorso = new GraphicsPath();
            // AddPolygon closes the outline itself; pieno only chooses between filling it and
            // stroking it with a 2-unit pen.
            percorso.AddPolygon(punti);
            if (pieno)
            {
                using var spazzola = new SolidBrush(colore);
                g.FillPath(spazzola, percorso);
            }
            else
            {
                using var penna = new Pen(colore, 2f);
                g.DrawPath(penna, percorso);
            }
        }

        internal static void Disegnabustafnz(Graphics g, Rectangle a, Color colore, bool aperta)
        {
            Prepara(g);
            using var penna = new Pen(colore, 2.2f);
            using var contorno = new GraphicsPath();
            // The body is a closed rectangle from 0.1 to 0.9 across and 0.25 to 0.8 down.
            contorno.AddPolygon(new[] { P(a, 0.1f, 0.25f), P(a, 0.9f, 0.25f), P(a, 0.9f, 0.8f), P(a, 0.1f, 0.8f) });
            g.DrawPath(penna, contorno);
            // The only difference aperta makes: the flap's V reaches 0.55 instead of 0.5.
            float y = aperta ? 0.55f : 0.5f;
            using var aletta = new GraphicsPath();
            aletta.AddLine(P(a, 0.1f, 0.25f), P(a, 0.5f, y));
            aletta.AddLine(P(a, 0.5f, y), P(a, 0.9f, 0.25f));
            g.DrawPath(penna, aletta);
        }

        internal static void Disegnasorgentefnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            using var penna = new Pen(colore, 2f);
            // Two angle brackets opening outward from x 0.38 and 0.62, and a slanted stroke
            // between them.
            g.DrawLine(penna, P(a, 0.2f, 0.5f), P(a, 0.38f, 0.3f));
            g.DrawLine(penna, P(a, 0.2f, 0.5f), P(a, 0.38f, 0.7f));
            g.DrawLine(penna, P(a, 0.62f, 0.3f), P(a, 0.8f, 0.5f));
            g.DrawLine(penna, P(a, 0.62f, 0.7f), P(a, 0.8f, 0.5f));
            g.DrawLine(penna, P(a, 0.55f, 0.22f), P(a, 0.45f, 0.78f));
        }

        internal static void Disegnastampafnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            using var penna = new Pen(colore, 2.2f);
            using var corpo = new GraphicsPath();
            // The body rectangle; the narrower pen below draws a box rising from its top edge and
            // a separate line under it at 0.86.
            corpo.AddPolygon(new[] { P(a, 0.2f, 0.38f), P(a, 0.8f, 0.38f), P(a, 0.8f, 0.7f), P(a, 0.2f, 0.7f) });
            g.DrawPath(penna, corpo);
            using var alzata = new Pen(colore, 2f);
            g.DrawLine(alzata, P(a, 0.3f, 0.38f), P(a, 0.3f, 0.18f));
            g.DrawLine(alzata, P(a, 0.7f, 0.38f), P(a, 0.7f, 0.18f));
            g.DrawLine(alzata, P(a, 0.3f, 0.18f), P(a, 0.7f, 0.18f));
            g.DrawLine(alzata, P(a, 0.32f, 0.86f), P(a, 0.68f, 0.86f));
        }

        internal static void Disegnaingranaggiofnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            PointF centro = new PointF(a.X + a.Width / 2f, a.Y + a.Height / 2f);
            // The ring has radius 0.28 × Min; eight spokes every 45 degrees, starting at the
            // right, run from 1.1 to 1.5 times that, so the outer tips reach 0.42 × Min and stay
            // inside the rectangle.
            float raggioBase = Min(a) * 0.28f;
            using var penna = new Pen(colore, 2.2f);
            g.DrawEllipse(penna, centro.X - raggioBase, centro.Y - raggioBase, raggioBase * 2, raggioBase * 2);
            for (int i = 0; i < 8; i++)
            {
                double angolo = Math.PI / 4 * i;
                PointF interno = new PointF(centro.X + (float)(raggioBase * 1.1 * Math.Cos(angolo)), centro.Y + (float)(raggioBase * 1.1 * Math.Sin(angolo)));
                PointF esterno = new PointF(centro.X + (float)(raggioBase * 1.5 * Math.Cos(angolo)), centro.Y + (float)(raggioBase * 1.5 * Math.Sin(angolo)));
                g.DrawLine(penna, interno, esterno);
            }
        }

        internal static void Disegnaaiutofnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            using var penna = new Pen(colore, 2.2f);
            using var percorso = new GraphicsPath();
            PointF cerchioInizio = P(a, 0.32f, 0.32f), cerchioAltoSinistra = P(a, 0.32f, 0.15f);
            PointF cerchioAltoDestra = P(a, 0.68f, 0.15f), cerchioFine = P(a, 0.68f, 0.35f);
            // Two chained Béziers sharing cerchioFine form one figure: an arch over the top, then
            // a bend down to the stem's end at (0.5, 0.62).
            percorso.AddBezier(cerchioInizio, cerchioAltoSinistra, cerchioAltoDestra, cerchioFine);
            PointF gambo1 = P(a, 0.68f, 0.5f), gambo2 = P(a, 0.5f, 0.5f), gambo3 = P(a, 0.5f, 0.62f);
            percorso.AddBezier(cerchioFine, gambo1, gambo2, gambo3);
            g.DrawPath(penna, percorso);
            using var puntino = new SolidBrush(colore);
            // The dot below the stem, radius 0.045 × Min at (0.5, 0.78).
            float raggioPuntino = Min(a) * 0.045f;
            PointF punto = P(a, 0.5f, 0.78f);
            g.FillEllipse(puntino, punto.X - raggioPuntino, punto.Y - raggioPuntino, raggioPuntino * 2, raggioPuntino * 2);
        }

        internal static void Disegnaallegatofnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            using var penna = new Pen(colore, 2.2f);
            using var percorso = new GraphicsPath();
            PointF in1 = P(a, 0.65f, 0.2f), out1 = P(a, 0.85f, 0.2f), fine1 = P(a, 0.85f, 0.42f);
            // Repeating a control point pulls the curve into a rounded corner toward that point;
            // the path runs around the top right, down the right side, around the bottom and up
            // the left side to (0.45, 0.35).
            percorso.AddBezier(in1, out1, out1, fine1);
            PointF fine2 = P(a, 0.85f, 0.68f);
            percorso.AddLine(fine1, fine2);
            PointF in2 = P(a, 0.65f, 0.85f), out2 = P(a, 0.85f, 0.85f), fine3 = P(a, 0.45f, 0.68f), out3 = P(a, 0.45f, 0.85f);
            percorso.AddBezier(fine2, out2, in2, in2);
            percorso.AddBezier(in2, out3, out3, fine3);
            PointF fineFinale = P(a, 0.45f, 0.35f);
            percorso.AddLine(fine3, fineFinale);
            g.DrawPath(penna, percorso);
            // Two separate strokes from the outer path's end across to 0.62 and down to 0.62 form
            // the inner strand.
            g.DrawLine(penna, P(a, 0.45f, 0.35f), P(a, 0.62f, 0.35f));
            g.DrawLine(penna, P(a, 0.62f, 0.35f), P(a, 0.62f, 0.62f));
        }

        internal static void Disegnaocchiofnz(Graphics g, Rectangle a, Color colore, bool chiuso)
        {
            Prepara(g);
            using var penna = new Pen(colore, chiuso ? 2.2f : 2f);
            // Returns early after a single horizontal line, so the path and brush below are not
            // created in that case.
            if (chiuso) { g.DrawLine(penna, P(a, 0.15f, 0.5f), P(a, 0.85f, 0.5f)); return; }
            using var percorso = new GraphicsPath();
            PointF sinistro = P(a, 0.1f, 0.5f), destro = P(a, 0.9f, 0.5f), centroSopra = P(a, 0.5f, 0.2f), centroSotto = P(a, 0.5f, 0.8f);
            // An upper curve from left to right pulled toward (0.5, 0.2), then a lower one back
            // pulled toward (0.5, 0.8), using the same two-thirds and one-third control
            // construction as the curved arrows.
            percorso.AddBezier(sinistro, new PointF(sinistro.X + (centroSopra.X - sinistro.X) * 2 / 3, sinistro.Y + (centroSopra.Y - sinistro.Y) * 2 / 3),
                new PointF(destro.X + (centroSopra.X - destro.X) * 1 / 3, destro.Y + (centroSopra.Y - destro.Y) * 1 / 3), destro);
            percorso.AddBezier(destro, new PointF(destro.X + (centroSotto.X - destro.X) * 2 / 3, destro.Y + (centroSotto.Y - destro.Y) * 2 / 3),
                new PointF(sinistro.X + (centroSotto.X - sinistro.X) * 1 / 3, sinistro.Y + (centroSotto.Y - sinistro.Y) * 1 / 3), sinistro);
            g.DrawPath(penna, percorso);
            using var pupilla = new SolidBrush(colore);
            // A filled pupil of radius 0.12 × Min at the centre.
            float rPupilla = Min(a) * 0.12f;
            PointF centro = P(a, 0.5f, 0.5f);
            g.FillEllipse(pupilla, centro.X - rPupilla, centro.Y - rPupilla, rPupilla * 2, rPupilla * 2);
        }

        internal static void Disegnatemafnz(Graphics g, Rectangle a, Color colore, bool sole)
        {
            Prepara(g);
            PointF centro = new PointF(a.X + a.Width / 2f, a.Y + a.Height / 2f);
            using var spazzola = new SolidBrush(colore);
            if (sole)
            {
                // Tema chiaro (sole)
                float raggio = Min(a) * 0.22f;
                // The sun disc is 0.22 × Min; its eight rays, every 45 degrees, run from 0.34 to
                // 0.46 × Min so they stand clear of it.
                g.FillEllipse(spazzola, centro.X - raggio, centro.Y - raggio, raggio * 2, raggio * 2);
                using var penna = new Pen(colore, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                for (int i = 0; i < 8; i++)
                {
                    double angolo = Math.PI / 4 * i;
                    PointF interno = new PointF(centro.X + (float)(Min(a) * 0.34 * Math.Cos(angolo)), centro.Y + (float)(Min(a) * 0.34 * Math.Sin(angolo)));
                    PointF esterno = new PointF(centro.X + (float)(Min(a) * 0.46 * Math.Cos(angolo)), centro.Y + (float)(Min(a) * 0.46 * Math.Sin(angolo)));
                    g.DrawLine(penna, interno, esterno);
                }
            }
            else
            {
                // Tema scuro (luna)
                float raggio = Min(a) * 0.32f;
                // The full disc is 0.32 × Min before the cut-out is painted over it.
                g.FillEllipse(spazzola, centro.X - raggio, centro.Y - raggio, raggio * 2, raggio * 2);
                // A second disc, in Tema.Glocolorepannello and of radius 0.26 × Min, is painted on
                // top, shifted 0.14 × Min right and 0.08 × Min up; only the part of the first disc
                // outside it keeps colore.
                using var ritaglio = new SolidBrush(Tema.Glocolorepannello);
                float raggioRitaglio = Min(a) * 0.26f;
                g.FillEllipse(ritaglio, centro.X + Min(a) * 0.14f - raggioRitaglio, centro.Y - Min(a) * 0.08f - raggioRitaglio, raggioRitaglio * 2, raggioRitaglio * 2);
            }
        }

        internal static void Disegnacartellafnz(Graphics g, Rectangle a, Color colore)
        {
            Prepara(g);
            using var penna = new Pen(colore, 2.2f);
            using var percorso = new GraphicsPath();
            // Six vertices: a tab rising at the top left from 0.15 to 0.4 and sloping to 0.48,
            // then the body out to 0.85 and down to 0.75; AddPolygon closes the outline back to
            // the first vertex.
            percorso.AddPolygon(new[] { P(a, 0.15f, 0.3f), P(a, 0.4f, 0.3f), P(a, 0.48f, 0.4f), P(a, 0.85f, 0.4f), P(a, 0.85f, 0.75f), P(a, 0.15f, 0.75f) });
            g.DrawPath(penna, percorso);
        }
    }
}
