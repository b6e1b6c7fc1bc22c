/*
 * Chooses where a speech bubble sits around a HUD rectangle. The constructor splits the screen,
 * inset by a margin, into regions left, right, above and below the HUD, leaving room for the
 * pointer at the sides, and picks a preferred region. Place anchors the bubble to the head
 * position inside that region, then moves it to whichever region that holds the full size lands
 * closest to the wanted spot.
 */
using UnityEngine;

namespace Ellavex.SagaCompanions;

internal readonly struct SpeechPlacement
{
    internal const float PointerLength = 17f;

    private const float Margin = 6f, HudGap = 7f, MinSideWidth = 236f;
    private readonly Rect left, right, above, below;
    internal readonly Rect Preferred;

    internal SpeechPlacement(Vector2 screen, Rect hud, Vector2 size)
    {
        float right = screen.x - Margin;
        float bottom = screen.y - Margin;
        left = Rect.MinMaxRect(Margin, Margin,
            Mathf.Clamp(hud.xMin - HudGap - PointerLength, Margin, right), bottom);
        this.right = Rect.MinMaxRect(
            Mathf.Clamp(hud.xMax + HudGap + PointerLength, Margin, right),
            Margin, right, bottom);
        above = Rect.MinMaxRect(Margin, Margin, right,
            Mathf.Clamp(hud.yMin - HudGap, Margin, bottom));
        below = Rect.MinMaxRect(Margin,
            Mathf.Clamp(hud.yMax + HudGap, Margin, bottom), right, bottom);
        // Right beats left when it fits the width, or when neither fits and right is at least as
        // wide; below beats above by the same rule. The side region is kept when it is at least
        // min(236, width) wide or the vertical one is under min(150, height) tall.
        Rect lateral = this.right.width >= size.x
            || (left.width < size.x && this.right.width >= left.width)
            ? this.right : left;
        Rect vertical = below.height >= size.y
            || (above.height < size.y && below.height >= above.height)
            ? below : above;
        Preferred = lateral.width >= Mathf.Min(MinSideWidth, size.x)
            || vertical.height < Mathf.Min(150, size.y) ? lateral : vertical;
    }

    internal Rect Place(Vector2 size, Vector2 head, float anchorHeight, Vector2 offset)
    {
        Vector2 preferred = Preferred == left || Preferred == right
            ? new Vector2(Preferred == right ? right.xMin : left.xMax - size.x,
                head.y - anchorHeight * .28f)
            : new Vector2(head.x - size.x * .5f,
                Preferred == below ? below.yMin : above.yMax - size.y);
        // The offset is added after the first fit, so the point is fitted again. Another region is
        // tried only if it holds the whole size; the smallest squared distance wins, and the
        // search stops once a fit is exact.
        Vector2 wanted = Fit(Preferred, preferred) + offset;
        Vector2 Fit(Rect area, Vector2 point) => new(
            Mathf.Clamp(point.x, area.xMin, area.xMax - size.x),
            Mathf.Clamp(point.y, area.yMin, area.yMax - size.y));
        Vector2 best = Fit(Preferred, wanted);
        float distance = (best - wanted).sqrMagnitude;
        void Consider(Rect area)
        {
            if (distance == 0f || area.width < size.x || area.height < size.y)
            {
                return;
            }
            Vector2 candidate = Fit(area, wanted);
            float d = (candidate - wanted).sqrMagnitude;
            if (d < distance)
            {
                best = candidate;
                distance = d;
            }
        }
        Consider(left); Consider(right); Consider(above); Consider(below);
        return new Rect(best, size);
    }
}
