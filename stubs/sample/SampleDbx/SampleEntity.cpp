//-----------------------------------------------------------------------------
//----- SampleEntity.cpp : Implementation of CSampleEntity
#include "StdAfx.h"
#include "SampleEntity.h"

//-----------------------------------------------------------------------------
ACRX_DXF_DEFINE_MEMBERS (CSampleEntity, AcDbEntity, AcDb::kDHL_CURRENT, AcDb::kMReleaseCurrent, AcDbProxyEntity::kNoOperation, SAMPLEENTITY, SAMPLEDBXAPP)

CSampleEntity::CSampleEntity () : AcDbEntity (), mRadius (1.0) {
}

CSampleEntity::~CSampleEntity () {
}

//-----------------------------------------------------------------------------
//----- AcDbObject protocols
Acad::ErrorStatus CSampleEntity::dwgOutFields (AcDbDwgFiler *pFiler) const {
	assertReadEnabled () ;
	Acad::ErrorStatus es =AcDbEntity::dwgOutFields (pFiler) ;
	if ( es != Acad::eOk )
		return (es) ;
	pFiler->writeDouble (mRadius) ;
	return (pFiler->filerStatus ()) ;
}

Acad::ErrorStatus CSampleEntity::dwgInFields (AcDbDwgFiler *pFiler) {
	assertWriteEnabled () ;
	Acad::ErrorStatus es =AcDbEntity::dwgInFields (pFiler) ;
	if ( es != Acad::eOk )
		return (es) ;
	pFiler->readDouble (&mRadius) ;
	return (pFiler->filerStatus ()) ;
}

//-----------------------------------------------------------------------------
//----- AcDbEntity protocols
Adesk::Boolean CSampleEntity::subWorldDraw (AcGiWorldDraw *mode) {
	assertReadEnabled () ;
	return (AcDbEntity::subWorldDraw (mode)) ;
}
