// Stand-in for the ObjectARX SDK headers: only the base classes and virtual methods that the
// sample derives from, so that the Class Explorer can resolve and implement them.
#pragma once

class AcRxObject {
public:
	virtual ~AcRxObject () ;
	virtual AcRxClass* isA () const ;
} ;

class AcDbObject : public AcRxObject {
public:
	virtual Acad::ErrorStatus dwgInFields (AcDbDwgFiler *pFiler) ;
	virtual Acad::ErrorStatus dwgOutFields (AcDbDwgFiler *pFiler) const ;
	virtual Acad::ErrorStatus dxfInFields (AcDbDxfFiler *pFiler) ;
	virtual Acad::ErrorStatus dxfOutFields (AcDbDxfFiler *pFiler) const ;
} ;

class AcDbEntity : public AcDbObject {
protected:
	virtual Adesk::Boolean subWorldDraw (AcGiWorldDraw *mode) ;
	virtual void subViewportDraw (AcGiViewportDraw *mode) ;
	virtual Acad::ErrorStatus subGetGripPoints (AcGePoint3dArray &gripPoints, AcDbIntArray &osnapModes, AcDbIntArray &geomIds) const ;
	virtual Acad::ErrorStatus subMoveGripPointsAt (const AcDbIntArray &indices, const AcGeVector3d &offset) ;
	virtual Acad::ErrorStatus subTransformBy (const AcGeMatrix3d &xform) ;
} ;

class AcRxArxApp {
public:
	AcRxArxApp () ;
	virtual AcRx::AppRetCode On_kInitAppMsg (void *pkt) ;
	virtual AcRx::AppRetCode On_kUnloadAppMsg (void *pkt) ;
	virtual void RegisterServerComponents () ;
} ;
