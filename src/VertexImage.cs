/*
 * UI graphic that draws its rect as one quad. Each corner colour is the graphic's colour
 * multiplied by that corner's Vertex colour, which gives a four-corner gradient.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class VertexImage : MaskableGraphic {

			[Serializable]
			public class Vertex {
					public Vector2 position;
					public Color color;

					public Vertex (Vector2 position, Color color) {
							this.position = position;
							this.color = color;
					}
			}

			public Vertex vertexBottomLeft = new Vertex (new Vector2 (-1f, -1), Color.white);
			public Vertex vertexBottomRight = new Vertex (new Vector2 (1f, -1), Color.white);
			public Vertex vertexTopRight = new Vertex (new Vector2 (1f, 1), Color.white);
			public Vertex vertexTopLeft = new Vertex (new Vector2 (-1f, 1), Color.white);
			

			/// <summary>
			/// Once color is set, the getter returns this copy instead of base.color; the setter
			/// also sets base.color, which marks the graphic for redraw.
			/// </summary>
			private Color? _myColor;	
			public new Color color {
					get
	{
						return _myColor == null ? base.color : _myColor.Value;
					}
					set
	{
						_myColor = value;
						base.color = value;
					}
				
				}
			private  UIVertex m_v0, m_v1, m_v2, m_v3;

			/// <summary>
			/// Maps pos in the unit square onto a quad: (0,0) gives v1, (1,0) v2, (1,1) v3 and
			/// (0,1) v4.
			/// </summary>
			private Vector2 BilinearInterpolate (Vector2 pos, Vector2 v1, Vector2 v2, Vector2 v3, Vector2 v4) {
					Vector2 lerped1 = v1 + (v2 - v1) * pos.x;
					Vector2 lerped2 = v4 + (v3 - v4) * pos.x;
					return lerped1 + (lerped2 - lerped1) * pos.y;
			}

			protected override void OnPopulateMesh (VertexHelper vh) {
				
					vh.Clear ();
		

					var r = GetPixelAdjustedRect ();
					var v = new Vector2 (r.x + r.width, r.y + r.height);

						
					// Corners in order: v0 top-left, v1 top-right, v2 bottom-right, v3 bottom-left
					// of the pixel-adjusted rect.
					m_v0.position = new Vector2 (r.x, r.y) + new Vector2 (0, r.height);
					m_v1.position = new Vector2 (r.x, r.y) + new Vector2 (r.width, r.height);
					m_v2.position = new Vector2 (r.x, r.y) + new Vector2 (r.width, 0);
					m_v3.position = new Vector2 (r.x, r.y) + new Vector2 (0, 0);

					m_v0.color = this.color * vertexTopLeft.color;
					m_v1.color = this.color * vertexTopRight.color;
					m_v2.color = this.color * vertexBottomRight.color;
					m_v3.color = this.color * vertexBottomLeft.color;

					vh.AddVert (m_v0);
					vh.AddVert (m_v1);
					vh.AddVert (m_v2);
					vh.AddVert (m_v3);
					
					// The two triangles split the quad along the diagonal from top-right to
					// bottom-left.
					vh.AddTriangle (1, 3, 0);
					vh.AddTriangle (2, 1, 3);
	
	
			}
	
	

}
