/*
 * Turns the comment-to-post link into a required BlogPostId column with cascade delete, matching
 * the non-nullable BlogComment.BlogPostId property.
 */
namespace Blog.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class fixingRelationship : DbMigration
    {
        public override void Up()
        {
            DropForeignKey("dbo.BlogComments", "BlogPost_BlogPostId", "dbo.BlogPosts");
            DropIndex("dbo.BlogComments", new[] { "BlogPost_BlogPostId" });
            // Renaming keeps the existing values; the index and foreign key on the old name are
            // dropped first and recreated on the new one.
            RenameColumn(table: "dbo.BlogComments", name: "BlogPost_BlogPostId", newName: "BlogPostId");
            AlterColumn("dbo.BlogComments", "BlogPostId", c => c.Guid(nullable: false));
            CreateIndex("dbo.BlogComments", "BlogPostId");
            // With cascadeDelete, deleting a post also deletes its comments.
            AddForeignKey("dbo.BlogComments", "BlogPostId", "dbo.BlogPosts", "BlogPostId", cascadeDelete: true);
        }
        
        public override void Down()
        {
            DropForeignKey("dbo.BlogComments", "BlogPostId", "dbo.BlogPosts");
            DropIndex("dbo.BlogComments", new[] { "BlogPostId" });
            // Down undoes Up step by step, making the column nullable again before renaming it
            // back.
            AlterColumn("dbo.BlogComments", "BlogPostId", c => c.Guid());
            RenameColumn(table: "dbo.BlogComments", name: "BlogPostId", newName: "BlogPost_BlogPostId");
            CreateIndex("dbo.BlogComments", "BlogPost_BlogPostId");
            AddForeignKey("dbo.BlogComments", "BlogPost_BlogPostId", "dbo.BlogPosts", "BlogPostId");
        }
    }
}
