//-----------------------------------------------------------------------------
//----- SampleEntity.h : Declaration of the CSampleEntity
#pragma once

#include "arxsdk.h"

//-----------------------------------------------------------------------------
class CSampleEntity : public AcDbEntity {

public:
	ACRX_DECLARE_MEMBERS(CSampleEntity) ;

public:
	CSampleEntity () ;
	virtual ~CSampleEntity () ;

	//----- AcDbObject protocols
	virtual Acad::ErrorStatus dwgOutFields (AcDbDwgFiler *pFiler) const ;
	virtual Acad::ErrorStatus dwgInFields (AcDbDwgFiler *pFiler) ;

protected:
	//----- AcDbEntity protocols
	virtual Adesk::Boolean subWorldDraw (AcGiWorldDraw *mode) ;

private:
	double mRadius ;
} ;
