/*
 * Holds one parameter record as plain public fields. Either a full constructor sets the fields
 * from its arguments, or a parameterless one sets fixed defaults. The class does nothing beyond
 * setting them.
 */
namespace BrasaVia.library
{
    public class Params 
    {
        public string title;
        public string editname;
        public int cmdRead;
        public int adress;
        public int group;
        public int pos;
        public TypesVal  type;
        public int intval;
        public string strval;
        public byte BMstart;
        public byte BMlen;
        public bool total_diskret;
        public byte discret;
        public byte nSens;
        public bool readOnly;
        /// <summary>
        /// Copies each argument into the field of matching name. intval and strval are not taken as
        /// arguments and always start as 0 and an empty string.
        /// </summary>
        public Params (string xtitle,string xeditname , int xadress, int xgroup, int xpos, int xcmdRead, TypesVal xtype, byte xBMstart , byte xBMlen,  byte xdiscret , bool xtotal_diskret, byte xnSens, bool xReadOnly)
        {
            this.title = xtitle;
            this.editname = xeditname;
            this.adress = xadress;
            this.group =xgroup;
            this.cmdRead=  xcmdRead;
            this.pos = xpos ;
            this.type = xtype;
            this.intval =0;
            this.strval ="";
            this.BMstart=xBMstart;
            this.BMlen=xBMlen;
            this.discret=xdiscret;
            this.total_diskret = xtotal_diskret;
            this.nSens = xnSens;
            this.readOnly = xReadOnly;
                
        }
        /// <summary>
        /// Default record: numbers are 0, text is empty and flags are false, except cmdRead, which
        /// starts at 3, nSens at 4 and type at TypesVal.tInt.
        /// </summary>
        public Params ()
        {
            this.title = "";
            this.editname = "";
            this.adress = 0;
            this.group = 0;
            this.cmdRead = 3;
            this.pos = 0;
            this.type = TypesVal.tInt;
            this.intval = 0;
            this.strval = "";
            this.BMstart = 0;
            this.BMlen = 0;
            this.discret = 0;
            this.total_diskret = false;
            this.nSens= 4;
            this.readOnly = false;
            
        }
    }
}
