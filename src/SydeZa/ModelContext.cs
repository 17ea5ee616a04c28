/*
 * Holds one model's runtime state: the shape parameters keyed by name, the shells, the skeleton,
 * the curve effectors and a B-spline patch. UpdateShells runs a frame in a fixed order. The shells
 * are updated first, then they are connected, and then the patch is rebuilt from the shell
 * vertices, so the patch sees the current frame.
 */
using UnityEngine;
using System.Collections.Generic;

namespace SydeZa
{
	public class ModelContext
	{
		public Dictionary<string, FloatObj> DicShapeParam = new Dictionary<string, FloatObj>();
		public List<AtModel> Shells = new List<AtModel>();
		private Skeleton m_skel;
		private CurveEffector m_curveEff;
		public Patch Patch = new Patch(new CubicBSpline());
		private CurveEffectorList m_listCE = new CurveEffectorList();
		public BoolObj IsMutePuruPuru = new BoolObj(false);

		public ModelContext()
		{
		}

		public Skeleton Skeleton
		{
			get
			{
				return m_skel;
			}
			set
			{
				m_skel = value;
			}
		}

		public LaShell FindShell(string name)
		{
			foreach (AtModel a in this.Shells) {
				if (a.Name == name) {
					return a.Shell;
				}
			}
			return null;
		}

		public CurveEffector CurveEffector
		{
			get
			{
				return m_curveEff;
			}
			set
			{
				m_curveEff = value;
			}
		}

		public CurveEffectorList ListCE
		{
			get
			{
				return m_listCE;
			}
		}

		public void UpdateShells(float elapsed, ConstructionHistory constructionMode)
		{
			UpdateShell(elapsed, constructionMode);
			UpdateConnect();
			UpdatePatch();
		}

		public void UpdateShell(float elapsed, ConstructionHistory ch)
		{
			if (Shells.Count == 0) {
				return;
			}
			// Modes at or above Animation are capped to Animation for the shell update. The
			// uncapped ch still decides whether the Result stage below runs.
			ConstructionHistory mode = ((int)ch >= (int)(ConstructionHistory.Animation)) ? ConstructionHistory.Animation : ch;
			foreach (AtModel m in Shells) {
				if (Patch != null) {
					m.Shell.Update(Patch, m, elapsed, Skeleton, mode);
				} else {
					m.Shell.Update(null, m, elapsed, Skeleton, mode);
				}
			}
			// Curve effectors, jiggle updates (unless muted) and cloth run only in Result mode or
			// later. Tangents are set afterwards in every mode.
			if ((int)ch >= (int)ConstructionHistory.Result) {
				ListCE.Update(Skeleton);
				if (!IsMutePuruPuru.Value) {
					foreach (AtModel m in Shells) {
						if (Patch != null) {
							m.Shell.UpdatePuruPuru(Patch, elapsed);
						} else {
							m.Shell.UpdatePuruPuru(null, elapsed);
						}
					}
				}

				foreach (ClothSet cset in Skeleton.ClothSetList) {
					cset.UpdateClothDeform();
				}
			}

			foreach (AtModel a in Shells) {
				a.Shell.SetTangentFromDirUEdge();
			}
		}


		public void UpdateConnect()
		{
			foreach (AtModel a in Shells) {
				a.Shell.UpdateConnect();
			}
		}

		public void UpdatePatch()
		{
			if (Patch != null) {
				Patch.SetShellVertex();
				Patch.Calc();
			}
		}

		/// <summary>
		/// Poses the shells at elapsed 0 in Animation mode first, so the effector's local positions
		/// are taken from that pose.
		/// </summary>
		public void CalcInitCurveEffector(Skeleton skel, CurveEffector ce)
		{
			ConstructionHistory mode = ConstructionHistory.Animation;
			foreach (AtModel m in Shells) {
				m.Shell.Update(Patch, m, 0.0F, skel, mode);
			}

			if (ce.IsEnable) {
				ce.MakeLocalPosition(skel);
			}
		}
	}
}
