/*
 * Shared data types: bone lengths and offsets, and sphere and capsule collision shapes attached to
 * skeleton nodes, which track their world position across two updates and can move to another
 * parent node without moving in the world.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SydeZa
{
	/// <summary>
	/// Plain container of per-bone lengths and offsets; one constructor takes each value
	/// separately, the other reads them from a FloatObj array.
	/// </summary>
	public class BoneInfo
	{
		public float KosiLen;
		public float MuneLen;
		public float KubiLen;
		public float KaoLen;

		public float SakoLLen;
		public float SakoRLen;

		public Float3 SakoLOffset;
		public Float3 SakoROffset;

		public float KataLLen;
		public float UdeLLen;
		public float KataRLen;
		public float UdeRLen;
		public float TeLLen;
		public float TeRLen;

		public float MataLLen;
		public float MataRLen;

		public Float3 MataLOffset;
		public Float3 MataROffset;

		public float MomoLLen;
		public float HizaLLen;
		public float MomoRLen;
		public float HizaRLen;
		public float KakaLLen;
		public float KakaRLen;
		public float TumaLLen;
		public float TumaRLen;

		public float TumaLHeight;
		public float TumaRHeight;

		public Float3 KubiOffset;

		public BoneInfo() { }

        /// <summary>
        /// Copies each argument into its own field without mirroring, so left and right sides can
        /// differ.
        /// </summary>
        public BoneInfo(
            float chn_kosi_len,
            float chn_mune_len,
            float chn_kubi_d_len,
            float ofs_kubi_lenx,
            float ofs_kubi_leny,
            float ofs_kubi_lenz,
            float chn_kao_d_len,
            float chn_sako_l_len,
            float chn_sako_r_len,
            float ofs_sako_l_lenx,
            float ofs_sako_l_leny,
            float ofs_sako_l_lenz,
            float ofs_sako_r_lenx,
            float ofs_sako_r_leny,
            float ofs_sako_r_lenz,
            float chn_kata_l_len,
            float chn_ude_l_len,
            float chn_kata_r_len,
            float chn_ude_r_len,
            float chn_te_l_len,
            float chn_te_r_len,
            float chn_mata_l_len,
            float chn_mata_r_len,
            float ofs_mata_l_lenx,
            float ofs_mata_l_leny,
            float ofs_mata_l_lenz,
            float ofs_mata_r_lenx,
            float ofs_mata_r_leny,
            float ofs_mata_r_lenz,
            float chn_momo_l_len,
            float chn_hiza_l_len,
            float chn_momo_r_len,
            float chn_hiza_r_len,
            float chn_kaka_l_len,
            float chn_kaka_r_len,
            float chn_tuma_l_len,
            float chn_tuma_r_len,
            float tuma_pos_l_y,
            float tuma_pos_r_y)
        {
			KosiLen = chn_kosi_len;
			MuneLen = chn_mune_len;
			KubiLen = chn_kubi_d_len;
			KubiOffset.X = ofs_kubi_lenx;
			KubiOffset.Y = ofs_kubi_leny; 
			KubiOffset.Z = ofs_kubi_lenz;
			KaoLen = chn_kao_d_len;

			SakoLLen = chn_sako_l_len;
			SakoRLen = chn_sako_r_len;
			SakoLOffset.X = ofs_sako_l_lenx;
			SakoLOffset.Y = ofs_sako_l_leny;
			SakoLOffset.Z = ofs_sako_l_lenz;
			SakoROffset.X = ofs_sako_r_lenx;
			SakoROffset.Y = ofs_sako_r_leny;
			SakoROffset.Z = ofs_sako_r_lenz;

			KataLLen = chn_kata_l_len;
			UdeLLen = chn_ude_l_len;
			KataRLen = chn_kata_r_len;
			UdeRLen = chn_ude_r_len;
			TeLLen = chn_te_l_len;
			TeRLen = chn_te_r_len;

			MataLLen = chn_mata_l_len;
			MataRLen = chn_mata_r_len;
			MataLOffset.X = ofs_mata_l_lenx;
			MataLOffset.Y = ofs_mata_l_leny;
			MataLOffset.Z = ofs_mata_l_lenz;
			MataROffset.X = ofs_mata_r_lenx;
			MataROffset.Y = ofs_mata_r_leny;
			MataROffset.Z = ofs_mata_r_lenz;

			MomoLLen = chn_momo_l_len;
			HizaLLen = chn_hiza_l_len;
			MomoRLen = chn_momo_r_len;
			HizaRLen = chn_hiza_r_len;
			KakaLLen = chn_kaka_l_len;
			KakaRLen = chn_kaka_r_len;
			TumaLLen = chn_tuma_l_len;
			TumaRLen = chn_tuma_r_len;

			TumaLHeight = tuma_pos_l_y;
			TumaRHeight = tuma_pos_r_y;
		}

		/// <summary>
		/// Left and right fields read the same EBoneInfo entry, so the two sides always get equal
		/// lengths. The array must hold every index used here.
		/// </summary>
		public BoneInfo(FloatObj[] boneLen)
		{
			KosiLen = boneLen[(int)EBoneInfo.Kosi].Value;
			MuneLen = boneLen[(int)EBoneInfo.Mune].Value;
			KubiLen = boneLen[(int)EBoneInfo.Kubi1].Value;
			KubiOffset.X = boneLen[(int)EBoneInfo.KubiOfsX].Value;
			KubiOffset.Y = boneLen[(int)EBoneInfo.KubiOfsY].Value;
			KubiOffset.Z = boneLen[(int)EBoneInfo.KubiOfsZ].Value;
			KaoLen = boneLen[(int)EBoneInfo.Kao].Value;

			SakoLLen = boneLen[(int)EBoneInfo.Sako].Value;
			SakoRLen = boneLen[(int)EBoneInfo.Sako].Value;
			SakoLOffset.X = boneLen[(int)EBoneInfo.SakoOfsX].Value;
			SakoLOffset.Y = boneLen[(int)EBoneInfo.SakoOfsY].Value;
			// The left offset's Z is the negated shared value, which mirrors the left side across
			// Z; the Mata offsets are handled the same way.
			SakoLOffset.Z = -boneLen[(int)EBoneInfo.SakoOfsZ].Value;
			SakoROffset.X = boneLen[(int)EBoneInfo.SakoOfsX].Value;
			SakoROffset.Y = boneLen[(int)EBoneInfo.SakoOfsY].Value;
			SakoROffset.Z = boneLen[(int)EBoneInfo.SakoOfsZ].Value;

			KataLLen = boneLen[(int)EBoneInfo.Kata1].Value;
			UdeLLen = boneLen[(int)EBoneInfo.Ude1].Value;
			KataRLen = boneLen[(int)EBoneInfo.Kata1].Value;
			UdeRLen = boneLen[(int)EBoneInfo.Ude1].Value;
			TeLLen = boneLen[(int)EBoneInfo.Te].Value;
			TeRLen = boneLen[(int)EBoneInfo.Te].Value;

			MataLLen = boneLen[(int)EBoneInfo.Mata1].Value;
			MataRLen = boneLen[(int)EBoneInfo.Mata1].Value;
			MataLOffset.X = boneLen[(int)EBoneInfo.MataOfsX].Value;
			MataLOffset.Y = boneLen[(int)EBoneInfo.MataOfsY].Value;
			MataLOffset.Z = -boneLen[(int)EBoneInfo.MataOfsZ].Value;
			MataROffset.X = boneLen[(int)EBoneInfo.MataOfsX].Value;
			MataROffset.Y = boneLen[(int)EBoneInfo.MataOfsY].Value;
			MataROffset.Z = boneLen[(int)EBoneInfo.MataOfsZ].Value;

			MomoLLen = boneLen[(int)EBoneInfo.Momo1].Value;
			HizaLLen = boneLen[(int)EBoneInfo.Hiza1].Value;
			MomoRLen = boneLen[(int)EBoneInfo.Momo1].Value;
			HizaRLen = boneLen[(int)EBoneInfo.Hiza1].Value;
			KakaLLen = boneLen[(int)EBoneInfo.Kaka1].Value;
			KakaRLen = boneLen[(int)EBoneInfo.Kaka1].Value;
			TumaLLen = boneLen[(int)EBoneInfo.Tuma1].Value;
			TumaRLen = boneLen[(int)EBoneInfo.Tuma1].Value;

			TumaLHeight = boneLen[(int)EBoneInfo.TumaHeight].Value;
			TumaRHeight = boneLen[(int)EBoneInfo.TumaHeight].Value;
		}
    }

	/// <summary>
	/// Parent must be set before ModifyParent, Update or GetBoundingSphere, as each reads
	/// Parent.GlobalMatrix.
	/// </summary>
	public abstract class ColiBase
	{
		public string Name;
		protected ColiBase() { }

		private SkeletonNode m_parentBone;
		public SkeletonNode Parent
		{
		    get { return m_parentBone; }
			set { m_parentBone = value; }
		}

		public abstract EColiType CollisionType { get; }

		public virtual void Update(ref Matrix44 matChar) { }
		public virtual void ModifyParent(SkeletonNode node) { }
	}

	public class ColiSphere : ColiBase
	{
		public Float3 Position = Float3.Zero;
		public float Radius;
		public float Replusion;

		Float3 m_curGlobalPos;
		Float3 m_prevGlobalPos;

		public ColiSphere() { }

		/// <summary>
		/// Moves the sphere to another parent without moving it in the world: the position goes to
		/// world space through the old parent, then into the new parent's local space through the
		/// inverse of its matrix.
		/// </summary>
		public override void ModifyParent(SkeletonNode node)
		{
			Float3 vec = Float3.Transform(Position, Parent.GlobalMatrix);
			Parent = node;
			Position = Float3.Transform(vec,
			                            Matrix44.Invert(Parent.GlobalMatrix));
		}
		
		/// <summary>
		/// Parent is copied as a reference, so the clone follows the same skeleton node.
		/// </summary>
		public ColiSphere Clone()
		{
			return new ColiSphere()
			{
				Name = Name,
				Parent = this.Parent,
				Position = this.Position,
				Radius = this.Radius,
				Replusion = this.Replusion
			};
		}

		public Float3 CurrentPos { get { return m_curGlobalPos; } }
		public Float3 PrevPos { get { return m_prevGlobalPos; } }

		public override EColiType CollisionType { get { return EColiType.Sphere; } }

		/// <summary>
		/// Centre and radius are taken through the parent's matrix combined with matChar, so the
		/// result lies in the space matChar maps to.
		/// </summary>
		public BSphere GetBoundingSphere(ref Matrix44 matChar)
		{
			BSphere coli = BSphere.Identity;
			Matrix44 matlocal = Parent.GlobalMatrix * matChar;
			Float3 pos = Position;
			Float3.Transform(ref pos, ref matlocal, out coli.Center);
			// Only the length of the X axis is used, so scaling on the other axes leaves the
			// radius unchanged.
			coli.Radius = Radius * matlocal.Right.Length(); // X-Scale
			return coli;
		}

		/// <summary>
		/// Shifts the current position into the previous one before recomputing, so PrevPos holds
		/// the default zero vector until Update has run twice.
		/// </summary>
		public override void Update(ref Matrix44 matChar)
		{
			m_prevGlobalPos = m_curGlobalPos;
			Matrix44 matlocal = Parent.GlobalMatrix * matChar;
			Float3 pos = Position;
			Float3.Transform(ref pos, ref matlocal, out m_curGlobalPos);
		}
	}

	public class ColiCapsule : ColiBase
	{
        public LaTransformObj Transform = new LaTransformObj();
		public float Radius;
		public float Length;
		public float Replusion;

		Matrix44 m_curGlobalMatrix;
		Matrix44 m_prevGlobalMatrix;

		public ColiCapsule() { }

		/// <summary>
		/// Same re-parenting as the sphere, applied to the whole transform; the scaling is then set
		/// to one, so any scale of the old parent is dropped.
		/// </summary>
		public override void ModifyParent(SkeletonNode node)
		{
			Matrix44 tmpWorld = Transform.Matrix * Parent.GlobalMatrix;
			Parent = node;
			Transform.Matrix = tmpWorld * Matrix44.Invert(Parent.GlobalMatrix);
			Transform.Scaling.Value = Float3.One;
		}

		public ColiCapsule Clone()
		{
			// The nested initializer sets Value on the LaTransformObj the clone's field
			// initializer creates, rather than assigning this capsule's Transform object.
			return new ColiCapsule()
			{
				Name = Name,
				Parent = Parent,
				Transform = { Value = Transform.Value },
				Radius = Radius,
				Length = Length,
				Replusion = Replusion
			};
		}

		public Matrix44 CurrentMatrix { get { return m_curGlobalMatrix; } }
		public Matrix44 PrevMatrix { get { return m_prevGlobalMatrix; } }

		public override EColiType CollisionType { get { return EColiType.Capsule; } }

		/// <summary>
		/// Like the sphere's Update, the previous matrix is the default value until Update has run
		/// twice.
		/// </summary>
		public override void Update(ref Matrix44 matChar)
		{
			m_prevGlobalMatrix = m_curGlobalMatrix;
            m_curGlobalMatrix = Transform.Matrix * Parent.GlobalMatrix * matChar;
		}
	}

	public class ColiGroup
	{
		public string Name;
		List<ColiBase> m_collisions = new List<ColiBase>();
		
		public ColiGroup() { }
		
		public List<ColiBase> Collisions
		{
			get { return m_collisions; }
			set { m_collisions = value; }
		}
		
		/// <summary>
		/// Linear search by reference, not by value: a clone with equal fields is not found.
		/// </summary>
		public bool IsInclude(ColiBase coliBase)
		{
			foreach (ColiBase col in m_collisions)
			{
				if (col == coliBase) return true;
			}
			return false;
		}
	}
}
