/*
 * Wraps one Live2D model parameter as a 0..1 input, remapped through a range that is split at its
 * midpoint. Get reads the parameter and maps the min-to-mid half onto 0..0.5 and the mid-to-max
 * half onto 0.5..1. Set maps the other way and writes the result to the model. Without a model or
 * a valid index, Get maps 0 and Set only stores the value.
 */
using UnityEngine;
using live2d;
using live2d.framework;

public class cL2DAnimInput
{
	int m_nParamIdx;
	float m_fRemapMin;
	float m_fRemapMax;
	float m_fRemapMid;
	cL2DAnimInput m_pAnimInputPair;
	float m_fVal;
	ALive2DModel m_pModel;

	public cL2DAnimInput(){ Reset(); }
	
	public cL2DAnimInput( ALive2DModel pModel, string str ){ Init( pModel, str );	}

	public void Init( ALive2DModel pModel, string str, float fMin=0.0f, float fMax=1.0f, float fMid=0.5f, cL2DAnimInput pAnimInputPair=null)
	{
		m_pModel = pModel;
		if ( pModel != null && str != string.Empty)
		{
			m_nParamIdx = m_pModel.getParamIndex(str);
		}
		else
		{
			m_nParamIdx = -1;
		}
		
		// The fMid argument is always replaced by the average of min and max; for example, min -30
		// and max 30 give mid 0.
		fMid  = fMin* 0.5f + fMax* 0.5f;
		m_fRemapMin = fMin;
		m_fRemapMax = fMax;
		m_fRemapMid = fMid;
		
		m_pAnimInputPair = pAnimInputPair;
		m_fVal	= fMin;
	}
	
	public void Init( ALive2DModel pModel, int nParamIdx, float fMin=0.0f, float fMax=1.0f, float fMid=0.5f, cL2DAnimInput pAnimInputPair=null)
	{
		m_pModel = pModel;
		m_nParamIdx = nParamIdx;
		fMid  = fMin* 0.5f + fMax* 0.5f;
		m_fRemapMin = fMin;
		m_fRemapMax = fMax;
		m_fRemapMid = fMid;
		
		m_pAnimInputPair = pAnimInputPair;
		m_fVal	= fMin;
	}
	
	public void Reset()
	{
		m_nParamIdx = -1;
		m_fRemapMin = 0.0f;
		m_fRemapMax = 1.0f;
		m_fRemapMid = 0.5f;
		m_pAnimInputPair = null;
		m_fVal =	m_fRemapMin;
		m_pModel	= null;
	}
	
	
	public void SetParamRemappedRange(float fMin, float fMax)
	{
		m_fRemapMin = fMin;
		m_fRemapMax = fMax;
		m_fRemapMid = fMin* 0.5f + fMax* 0.5f;
		m_fVal	= m_fRemapMin;	
	}
	
	public void SetParamRemapMin( float fMin )
	{
		m_fRemapMin = fMin;
	}
	public void SetParamRemapMax( float fMax )
	{
		m_fRemapMax = fMax;
	}
	public void SetParamRemapMid( float fMid )
	{
		m_fRemapMid = fMid;
	}
	public void SetAnimInputPair( cL2DAnimInput pPair )
	{
		m_pAnimInputPair = pPair; 
	}
	
	public	float Get(){
		float fParam=0.0f;
		if (m_pModel != null && m_nParamIdx != -1)
		{
			fParam = m_pModel.getParamFloat(m_nParamIdx);
		}
		
		// When min is greater than max the range is inverted, so the comparison against mid flips
		// to keep values on the min side mapped to 0..0.5.
		if ( m_fRemapMin < m_fRemapMax )
		{
			if ( fParam < m_fRemapMid )return VPUtils.LinearFunc( m_fRemapMin,0.0f,m_fRemapMid,0.5f,fParam);
			return		VPUtils.LinearFunc( m_fRemapMid,0.5f,m_fRemapMax,1.0f,fParam);
		}
		if ( fParam > m_fRemapMid )return VPUtils.LinearFunc( m_fRemapMin,0.0f,m_fRemapMid,0.5f,fParam);
		return		VPUtils.LinearFunc( m_fRemapMid,0.5f,m_fRemapMax,1.0f,fParam);
    }
	
	/// <summary>
	/// Inputs below 0.5 map between min and mid, and the rest map between mid and max.
	/// </summary>
	public void Set( float f)
	{
		m_fVal = f;
		float fVal=0;
		if ( f < 0.5f )
		{
			fVal = VPUtils.LinearFunc( 0.0f,m_fRemapMin,0.5f,m_fRemapMid,f);
		}
		else
		{
			fVal = VPUtils.LinearFunc( 0.5f,m_fRemapMid,1.0f,m_fRemapMax,f);
		}

		if ( m_pModel != null && m_nParamIdx != -1 )
		{
			// With a pair attached, values of 0.01 or less are not written to the model, though
			// m_fVal still records them.
			if ((m_pAnimInputPair == null ) || ( f > 0.01f) )
			{
				m_pModel.setParamFloat( m_nParamIdx, fVal );
			}
		}
    }
}
